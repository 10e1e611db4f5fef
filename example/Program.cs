// The start: builds the scene Unity would load, then plays the host's part, one input line a step.
using System;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        Scene scene = Scene.Build();
        string line;
        while (!scene.quit && (line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line == "" || line.StartsWith("#")) continue;
            scene.Run(line);
            Console.WriteLine(scene.Status());
        }
    }
}
