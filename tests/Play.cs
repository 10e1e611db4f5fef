using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

// The engine's state is global: one test at a time, each on a fresh scene
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class Play
{
    public static Scene New(string prefs = null)
    {
        PlayerPrefs.path = prefs ?? Path.GetTempFileName();
        return Scene.Build();
    }

    public static Scene Lines(this Scene scene, params string[] lines)
    {
        foreach (string line in lines) scene.Run(line);
        return scene;
    }

    // A hosted game whose plane has started
    public static Scene Host() => New().Lines("H", "wait 0.1");

    public static T[] All<T>() where T : Object => Object.FindObjectsOfType<T>();

    public static string At(Vector3 p) => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", p.x, p.y, p.z);

    public static StringWriter Log()
    {
        var log = new StringWriter();
        Console.SetOut(log);
        return log;
    }

    // A static obstacle (or a trigger) put where the plane will meet it
    public static GameObject Obstacle(Vector3 position, int layer = 0, bool trigger = false)
    {
        var go = new GameObject("Obstacle") { layer = layer };
        SphereCollider collider = go.AddComponent<SphereCollider>();
        collider.isTrigger = trigger;
        go.transform.position = position;
        return go;
    }
}
