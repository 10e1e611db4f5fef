using UnityEngine;
using UnityEngine.Networking;

public class ServerController : NetworkBehaviour
{
    //A player's state: alive, score, and for each part (elevator, rudder, body, wing, propellor) attached and cut-off
    public struct PlayerStatList
    {
        public NetworkInstanceId playerID;
        public bool isAlive;
        public bool eA, rA, bA, wA, pA;
        public float eC, rC, bC, wC, pC;
        public int score;
    }

    //Sends the player's state to the server, which hands it to every player
    public void UpdatePlayerSettings(PlayerStatList stats)
    {
        CmdUpdatePlayerSettings(stats);
    }

    [Command]
    void CmdUpdatePlayerSettings(PlayerStatList stats)
    {
        RpcUpdatePlayerSettings(stats);
    }

    [ClientRpc]
    void RpcUpdatePlayerSettings(PlayerStatList stats)
    {
        PlaneController plane = GetComponent<PlaneController>();
        plane.scoreLocal = stats.score;
        plane.isAlive = stats.isAlive;
        if (!isLocalPlayer)
        {
            //Other players see the damage and the parts that have broken off
            SetPart(plane.eL.gameObject, stats.eA, stats.eC);
            SetPart(plane.rudder.gameObject, stats.rA, stats.rC);
            SetPart(plane.body.gameObject, stats.bA, stats.bC);
            SetPart(plane.wing.gameObject, stats.wA, stats.wC);
            SetPart(plane.propellorTR.gameObject, stats.pA, stats.pC);
        }
    }

    void SetPart(GameObject part, bool attached, float cut)
    {
        part.GetComponent<Renderer>().material.SetFloat("_Cutoff", cut);
        part.SetActive(attached);
    }
}
