/*
 * Shows a networked muzzle-flash object and attaches it to the plane that fired it. On Start it
 * plays its sound if isSound is synced true, and it parents itself to the player whose netId
 * equals the synced senderID. It then applies the synced local position and rotation. If the
 * controlling plane has authority, the flash asks that plane to destroy it after 0.3 seconds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class MuzzleFlashController : NetworkBehaviour
{

    public PlaneController planeController;
    [SyncVar]
    public bool isSound;


    [SyncVar]
    public Vector3 position;
    [SyncVar]
    public Vector3 rotation;
    [SyncVar]
    public NetworkInstanceId senderID;

    bool isLocalObject;

    // Start is called before the first frame update
    void Start()
    {
        if (isSound)
        {
            GetComponent<AudioSource>().Play();
        }
        // planeController is read before it is reassigned from the parent below, so this authority
        // check only runs when a controller was set before Start.
        if(planeController != null && planeController.hasAuthority)
        {
            StartCoroutine(TimeKill());
        }
        GameObject localPlayer = GameObject.FindGameObjectWithTag("LocalPlayer");
        if(localPlayer != null && localPlayer.GetComponent<PlaneController>().netId == senderID)
        {
            transform.parent = localPlayer.transform;
            isLocalObject = true;
        }
        else
        {
            foreach (GameObject player in GameObject.FindGameObjectsWithTag("NonLocalPlayer"))
            {
                // Players on layer 11 are skipped even when their netId matches.
                if (player.gameObject.layer != 11 && player.gameObject.GetComponent<PlaneController>().netId == senderID)
                {
                    transform.parent = player.transform;
                }
            }
        }
        // This needs one of the searches above to have given the flash a parent.
        planeController = transform.parent.gameObject.GetComponent<PlaneController>();
        // The synced pose is applied in the parent's local space, so the flash moves with the
        // plane that fired it.
        transform.localPosition = position;
        transform.localEulerAngles = rotation;
        senderID = planeController.netId;
    }

    // Update is called once per frame
    void Update()
    {

    }

    IEnumerator TimeKill()
    {

        yield return new WaitForSeconds(0.3f);
        // Destruction goes through the plane's controller rather than calling Destroy here.
        planeController.DestroyObjectFunc(this.gameObject);
    }
}
