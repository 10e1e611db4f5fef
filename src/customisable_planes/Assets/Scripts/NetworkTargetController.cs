/*
 * Drives a networked target that flies forward under a constant acceleration while slowly turning
 * by a small random yaw torque. The server copies the rigidbody velocity into a synced field each
 * frame. If a GameNetworkController is assigned, the target asks it to destroy the object after
 * 120 seconds, but any collision cancels that timer. When a bullet hits it, the target sets the
 * shooting plane's cursor hit time. SetCursorHitTime runs the plane lookup on the server, or sends
 * it there as a command when called on a client.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Collections;

public class NetworkTargetController : NetworkBehaviour {

    public Rigidbody rb;
    /// <summary>
    /// Chosen once in Start as a yaw-only torque between -0.01 and 0.01, so each target curves at
    /// its own steady rate.
    /// </summary>
    private Vector3 rotForce;
    public GameNetworkController gameNetworkController;
    /// <summary>
    /// Applied in local space as an acceleration, so the target speeds up along its own axis
    /// whatever its mass.
    /// </summary>
    public Vector3 movementForce = new Vector3(30, 0, 0);
    /// <summary>
    /// Kept so that OnCollisionEnter can stop the pending 120-second destroy.
    /// </summary>
    Coroutine timeDestroy;


    /// <summary>
    /// Only the server writes this; the value reaches clients through the SyncVar.
    /// </summary>
    [SyncVar]
    public Vector3 velocities;

    void Start () {

        rotForce = new Vector3 (0, Random.Range (-0.01f, 0.01f), 0);

        rb = GetComponent<Rigidbody> ();

        // TimeDestroy calls gameNetworkController after its wait, so the timer is started only
        // when that reference is set before Start.
        if (gameNetworkController != null) {
            timeDestroy = StartCoroutine(TimeDestroy ());
        }
    }

    void FixedUpdate () {
            // Force and torque are added every physics step, so speed and spin keep building
            // rather than being set once.
            rb.AddTorque (rotForce);
            rb.AddRelativeForce (movementForce, ForceMode.Acceleration);
    }

    void Update () {
        if (isServer) {
            velocities = rb.velocity;
        }
    }

    void OnCollisionEnter (Collision other) {
        // Any contact, not just a bullet, cancels the lifetime timer, so a target that has been
        // hit stays until something else removes it.
        if (timeDestroy != null) {
            StopCoroutine(timeDestroy);
        }
        // Layer 9 is read as a bullet: the bullet's own plane controller gets a hit time of 5
        // together with the shooter's id.
        if (other.gameObject.layer == 9) {
            other.gameObject.GetComponent<BulletController> ().planeController.SetCursorHitTime (5, other.gameObject.GetComponent<BulletController> ().senderID);
        }
    }

    IEnumerator TimeDestroy () {
        yield return new WaitForSeconds (120);
        gameNetworkController.DestroyObject (gameObject);
    }

    /// <summary>
    /// The local player plane is checked first, then each NonLocalPlayer object until one with a
    /// matching netId is found; if none match, nothing changes.
    /// </summary>
    public void SetCursorHitTime (int time, NetworkInstanceId _netID) {
        if (isServer) {
            GameObject localObj = GameObject.FindGameObjectWithTag ("LocalPlayer");

            PlaneController localPC = null;

            if (localObj != null) {
                localPC = localObj.GetComponent<PlaneController> ();
            }

            if (localObj != null && localPC.netId == _netID) {
                localPC.cursorHitTime = time;
            } else {

                GameObject[] nonLocalPos = GameObject.FindGameObjectsWithTag ("NonLocalPlayer");


                foreach (GameObject possibleObj in nonLocalPos) {
                    PlaneController nonLocalPC = possibleObj.GetComponent<PlaneController> ();

                    if (nonLocalPC != null) {
                        if (nonLocalPC.netId == _netID) {
                            nonLocalPC.cursorHitTime = time;
                            break;
                        }
                    }

                }
            }
        } else {
            // On a client the same search is sent to the server as a command instead of running
            // locally.
            CmdSetCursorHitTime (time, _netID);
        }
    }

    /// <summary>
    /// This runs on the server and repeats the lookup in SetCursorHitTime.
    /// </summary>
    [Command]
    void CmdSetCursorHitTime (int _time, NetworkInstanceId _netID) {
        GameObject localObj = GameObject.FindGameObjectWithTag ("LocalPlayer");

        PlaneController localPC = null;

        if (localObj != null) {
            localPC = localObj.GetComponent<PlaneController> ();
        }

        if (localObj != null && localPC.netId == _netID) {
            localPC.cursorHitTime = _time;
        } else {
            GameObject[] nonLocalPos = GameObject.FindGameObjectsWithTag ("NonLocalPlayer");


            foreach (GameObject possibleObj in nonLocalPos) {
                PlaneController nonLocalPC = possibleObj.GetComponent<PlaneController> ();

                if (nonLocalPC != null) {
                    if (nonLocalPC.netId == _netID) {
                        nonLocalPC.cursorHitTime = _time;
                        break;
                    }
                }

            }
        }
    }
}
