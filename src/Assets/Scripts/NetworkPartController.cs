/*
 * A spawned part that sets its material's _Cutoff from the synced cutVal. It marks itself
 * selfColliding after waitForCollisions seconds and destroys itself on the server 100 seconds
 * after that.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;


public class NetworkPartController : NetworkBehaviour
{

    [SyncVar]
    public NetworkInstanceId parentNetID;
    public float waitForCollisions;
    public bool selfColliding;
    public PlaneController planeController;
    [SyncVar]
    public float cutVal;

    public GameNetworkController game;

    // Start is called before the first frame update
    void Start()
    {
        StartCoroutine(CollisionWait());
        GetComponent<Renderer>().material.SetFloat("_Cutoff", cutVal); 
    }

    // Update is called once per frame
    void Update()
    {

    }

    private void DestroyObjectGlobal(GameObject obj)
    {
        // On the server it is destroyed directly; a client sends it through the Command instead.
        if (isServer)
        {
            DestroyObjectLocal(obj);
        }
        else
        {
            CmdDestroyObject(obj);
        }
    }

    private void DestroyObjectLocal(GameObject obj)
    {
        NetworkServer.Destroy(obj);
    }

    [Command]
    void CmdDestroyObject(GameObject obj)
    {
        DestroyObjectLocal(obj);
    }

    IEnumerator CollisionWait()
    {
        // selfColliding stays false until this delay has passed.
        yield return new WaitForSeconds(waitForCollisions);
        selfColliding = true;
        // Removal comes 100 seconds after selfColliding is set, not 100 seconds after Start.
        yield return new WaitForSeconds(100);
        DestroyObjectGlobal(this.gameObject);
    }
}
