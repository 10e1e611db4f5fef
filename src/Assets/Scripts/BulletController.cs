/*
 * A networked bullet that, on Start, parents itself under the plane whose netId equals the synced
 * senderID, applies the synced position and rotation relative to that plane, and launches with the
 * plane's velocity plus its bulletForce. Only the instance with authority runs the ten-second
 * lifetime and handles collisions. Scoring, destroying objects and spawning particles all go
 * through the parent plane's PlaneController. The synced fields must hold their values before
 * Start runs, since Start reads them.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class BulletController : NetworkBehaviour
{

    public int bouncesAllowed;
    public PlaneController planeController;
    Rigidbody rigidbody;

    [SyncVar]
    public Vector3 position;
    [SyncVar]
    public Vector3 rotation;
    [SyncVar]
    public NetworkInstanceId senderID;
    public GameNetworkController gameNetworkController;
    bool isLocalObject;


    // Start is called before the first frame update
    void Start()
    {
        if (hasAuthority)
        {
            StartCoroutine(TimeKill());
        }
        rigidbody = gameObject.GetComponent<Rigidbody>();
        GameObject localPlayer = GameObject.FindGameObjectWithTag("LocalPlayer");
        // The local player is checked first and, on a netId match, marks the bullet local;
        // otherwise every NonLocalPlayer is scanned instead.
        if(localPlayer != null && localPlayer.GetComponent<PlaneController>().netId == senderID)
        {
            transform.parent = localPlayer.transform;
            isLocalObject = true;
        }
        else
        {
            foreach(GameObject player in GameObject.FindGameObjectsWithTag("NonLocalPlayer"))
            {
                // Players on layer 11 are skipped; if several match, the last one matched becomes
                // the parent.
                if(player.gameObject.layer != 11 && player.gameObject.GetComponent<PlaneController>().netId == senderID)
                {
                    transform.parent = player.transform;
                }
            }
        }
        // Start needs a parent to have been found above, since planeController is taken from it.
        planeController = transform.parent.gameObject.GetComponent<PlaneController>();
        // Both values are local, so they are offsets from the parent plane's transform.
        transform.localPosition = position;
        transform.localEulerAngles = rotation;
        senderID = planeController.netId;
        rigidbody.velocity = planeController.rb.velocity;
        // bulletForce is in the bullet's local axes and is turned into world direction, then added
        // as an instant velocity change on top of the inherited plane velocity.
        rigidbody.AddForce(transform.TransformDirection(planeController.bulletForce), ForceMode.VelocityChange);
    }

    // Update is called once per frame
    void Update()
    {

    }

    void OnCollisionEnter(Collision other)
    {
        if (hasAuthority)
        {
            // A NonLocalPlayer hit gives 10 points and destroys that object; a layer 8 hit
            // belonging to another plane gives 5 points and only spawns particles at the bullet.
            if (other.gameObject.tag == "NonLocalPlayer")
            {
                planeController.AddScore(10, senderID);
                planeController.DestroyObjectFunc(other.gameObject);
                planeController.SpawnParticlesFunc(other.transform.position, false, false);
            }
            else if (other.gameObject.layer == 8 && other.gameObject.GetComponent<PlaneCollisionController>().pC.netId != senderID)
            {
                planeController.AddScore(5, senderID);
                planeController.SpawnParticlesFunc(transform.position, false, false);
            }
            // Every collision uses one bounce, scoring or not; with bouncesAllowed 2, the third
            // collision destroys the bullet.
            if (bouncesAllowed > 0)
            {
                bouncesAllowed--;
                return;
            }
            planeController.DestroyObjectFunc(gameObject);
        }
    }

    IEnumerator TimeKill()
    {

        yield return new WaitForSeconds(10);
        planeController.DestroyObjectFunc(this.gameObject);
    }
}
