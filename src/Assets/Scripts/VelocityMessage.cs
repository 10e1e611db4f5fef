/*
 * Network message holding one velocity, written and read as a single Vector3 in matching order.
 */
using UnityEngine;
using UnityEngine.Networking;

public class VelocityMessage : MessageBase
{
    public Vector3 velocity;

    public override void Serialize(NetworkWriter writer)
    {
        writer.Write(velocity);
    }

    public override void Deserialize(NetworkReader reader)
    {
        velocity = reader.ReadVector3();
    }


}
