/*
 * On the server, spawns a target every ten seconds and sets this controller on its
 * NetworkTargetController. On either side, it also provides one destroy call that is carried out
 * on the server.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;


public class GameNetworkController : NetworkBehaviour
{
    public GameObject targetObject;
    // Start is called before the first frame update
    void Start()
    {
        if (isServer)
        {
            StartCoroutine(SpawnObjects());
        }
    }

    // Update is called once per frame
    void Update()
    {
    }

    public void DestroyObjectFunc(GameObject obj)
    {
        // A client cannot call NetworkServer.Destroy itself, so it forwards the object through a
        // Command that runs on the server.
        if (isServer)
        {
            DestroyObject(obj);
        }
        else
        {
            CmdDestroyObject(obj);
        }
    }

    public void DestroyObject(GameObject obj)
    {
        NetworkServer.Destroy(obj);
    }

    [Command]
    void CmdDestroyObject(GameObject obj)
    {
        DestroyObject(obj);
    }

    IEnumerator SpawnObjects()
    {
        while (true)
        {
            // The integer Range excludes its maximum, so x and z fall in 0 to 999 while the height
            // stays at 1000.
            Vector3 spawnPosition = new Vector3(UnityEngine.Random.Range(0, 1000), 1000, UnityEngine.Random.Range(0, 1000));
            GameObject target = Instantiate(targetObject);
            target.GetComponent<NetworkTargetController>().gameNetworkController = this;
            NetworkServer.Spawn(target);
            target.transform.position = spawnPosition;
            target.transform.eulerAngles = new Vector3(0, UnityEngine.Random.Range(0, 360), 0);
            // The loop never ends, so targets keep spawning as long as the server object exists.
            yield return new WaitForSeconds(10);
        }
    }
}
