/*
 * Handles damage for one part of a plane, with one component on each part object. Only the local
 * player's attached parts react to hits. Bullets from the plane itself are ignored, and so are the
 * plane's own spawned parts unless they are marked as self-colliding. Collide lowers health, fades
 * the part through the `_Cutoff` shader value and weakens the matching control on PlaneController.
 * A non-bullet hit, or health reaching zero, detaches the part instead; losing the Body detaches
 * every other part. Each change is reported through ServerController.UpdatePlayerSettings, and
 * detached parts are spawned over the network through CmdSpawnObjects. PlaneRespawned resets the
 * part.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;

public class PlaneCollisionController : MonoBehaviour {

    public PlaneController pC;
    public ServerController sC;
    public float cut;
    /// <summary>
    /// Full health is 10, which gives a cutoff of 0 and a sprite alpha of 0.8; at 0 the cutoff is 1
    /// and the alpha is still 0.8.
    /// </summary>
    float health = 10f;
    public Vector3 rot;
    public CameraController cam;
    public bool isAttached = true;
    public bool acceptCollisions = true;
    public GameObject networkReplace;
    /// <summary>
    /// Keyed by GameObject name. Collide looks up "Elevator", "Rudder", "Body", "Wing" and
    /// "Propellor", so sibling parts must carry exactly those names, and two parts with the same
    /// name make Add throw.
    /// </summary>
    public Dictionary<string, PlaneCollisionController> partControllersDict = new Dictionary<string, PlaneCollisionController>();
    Renderer renderer;
    public SpriteRenderer thisColor;

    // Use this for initialization
    void Start () {
        rot = transform.localEulerAngles;
        pC = GetComponentInParent<PlaneController>();
        sC = GetComponentInParent<ServerController> ();
        renderer = GetComponent<Renderer> ();

        // This includes this component itself, because it is also a child of the parent.
        PlaneCollisionController[] parts = transform.parent.gameObject.GetComponentsInChildren<PlaneCollisionController>();

        foreach(PlaneCollisionController pCC in parts) {
            
            partControllersDict.Add(pCC.transform.name, pCC);

        }
    }

    void Update () {

    }

    void OnCollisionEnter(Collision other) {

        // Only the owning client works out damage, and a part that has already come off ignores
        // further contacts.
        if (pC.isLocalPlayer && isAttached) {

            bool doCollision = true;
                
            bool playParticles = false;
            BulletController bulletCont = null;
            // Layer 10 objects are treated as spawned parts carrying a NetworkPartController.
            if (other.gameObject.layer != 10) {
                if (other.gameObject.layer == 9) {
                    pC.SpawnParticlesFunc (transform.position, true, false);
                    playParticles = true;
                    NetworkInstanceId netID = pC.netId;

                        bulletCont = other.gameObject.GetComponent<BulletController>();

                        // This runs before the own-bullet check, so the cursor hit time is set
                        // even for the plane's own bullets.
                        pC.SetCursorHitTime (5, bulletCont.senderID);

                    // A bullet fired by this plane does no damage.
                    if (bulletCont.senderID == netID) {
                        doCollision = false;
                    } else {
                        doCollision = true;
                    }

                } else {
                    doCollision = true;
                }

                // Layer 12 sets playParticles, so it takes the gradual-damage path rather than
                // detaching the part.
                if (other.gameObject.layer == 12) {
                    doCollision = true;
                    playParticles = true;
                }

            } else {
                NetworkPartController npc = other.gameObject.GetComponent<NetworkPartController> ();

                // Another plane's parts always collide; this plane's own parts collide only when
                // selfColliding is set.
                if (npc.parentNetID != pC.netId) {
                    doCollision = true;
                } else {
                    if (npc.selfColliding) {
                        doCollision = true;
                    } else {
                        doCollision = false;
                        Debug.Log ("Hit own object");
                    }
                }
            }

            if (doCollision) {
                // playParticles is passed as isBullet, so any other kind of contact destroys the
                // part outright.
                Collide (playParticles);
            }
        }
    }

    void Collide (bool isBullet) {

        // The integer Random.Range excludes its maximum, so this always subtracts 1, and ten
        // bullet hits bring a part from 10 to 0.
        health -= Random.Range (1, 2);

        // A non-bullet hit forces health to 0 whatever its value, for example from 7 straight to
        // 0.
        if (health <= 0 || !isBullet) {
            health = 0;
            cut = 1 - (health / 10);
            renderer.material.SetFloat ("_Cutoff", cut);
            thisColor.color = new Color (1f, 1f, 1f, 0.8f - (health*0.08f));
            if (transform.name != "Body") {
                DestroyedNotBody ();
                isAttached = false;
                // The full attached/cut state of all five parts is sent on every change.
                sC.UpdatePlayerSettings (new ServerController.PlayerStatList () { playerID = sC.netId, isAlive = true, eA = partControllersDict["Elevator"].isAttached, eC = partControllersDict["Elevator"].cut, rA = partControllersDict["Rudder"].isAttached, rC = partControllersDict["Rudder"].cut, bA = partControllersDict["Body"].isAttached, bC = partControllersDict["Body"].cut, wA = partControllersDict["Wing"].isAttached, wC = partControllersDict["Wing"].cut, pA = partControllersDict["Propellor"].isAttached, pC = partControllersDict["Propellor"].cut, score = pC.scoreLocal});
            } else {
                DestroyedBody ();
                isAttached = false;
                // Losing the body reports the player as dead, with every part detached.
                sC.UpdatePlayerSettings (new ServerController.PlayerStatList () { playerID = sC.netId, isAlive = false, eA = false, rA = false, bA = false, wA = false, pA = false, score = pC.scoreLocal});
            }

        } else {
            // For example, health 6 gives a cutoff of 0.4 and an alpha of 0.32.
            cut = 1 - (health / 10);
            renderer.material.SetFloat ("_Cutoff", cut);
            thisColor.color = new Color (1f, 1f, 1f, 0.8f - (health*0.08f));
            Debug.Log (0.4f - (health * 0.04f));
            if (transform.name == "Elevator") {
                pC.pitchMult = pC.initPitch * (health / 10);
                // The random offset widens as health falls: ±(20 − 2·health), so ±8 at health 6
                // and ±20 at 0.
                pC.pitchOffset = Random.Range (-(20-(health*2)) , (20-(health*2)) );
            } else if (transform.name == "Propellor") {
                pC.throttleMultiplier = pC.initThrottle * (health / 10);
            } else if (transform.name == "Wing") {
                pC.liftMultiplier = pC.initLift * (health / 10);
                pC.rollMult = pC.initRoll * (health / 10);
                pC.rollOffset = Random.Range(-(20-(health*2)), (20-(health*2))  );
            } else if (transform.name == "Rudder") {
                pC.yawMult = pC.initYaw * (health / 10);
                pC.yawOffset = Random.Range(-(20-(health*2)), (20-(health*2))  );
            }

            sC.UpdatePlayerSettings (new ServerController.PlayerStatList () { playerID = sC.netId, isAlive = true, eA = partControllersDict["Elevator"].isAttached, eC = partControllersDict["Elevator"].cut, rA = partControllersDict["Rudder"].isAttached, rC = partControllersDict["Rudder"].cut, bA = partControllersDict["Body"].isAttached, bC = partControllersDict["Body"].cut, wA = partControllersDict["Wing"].isAttached, wC = partControllersDict["Wing"].cut, pA = partControllersDict["Propellor"].isAttached, pC = partControllersDict["Propellor"].cut, score = pC.scoreLocal});
        }

    }

    void DestroyedBody () {
        pC.SpawnParticlesFunc(transform.position, true, true);
        // Zeroing every multiplier and making the body kinematic freezes the plane in place.
        pC.throttleMultiplier = 0;
        pC.liftMultiplier = 0;
        pC.pitchMult = 0;
        pC.rollMult = 0;
        pC.yawMult = 0;
        pC.rb.isKinematic = true;
        cam.isCrashed = true;
        pC.propNoise.Stop ();
        thisColor.color = new Color (1f, 1f, 1f, 0.8f - (health*0.08f));

        // Sibling parts that are still attached are torn off as well; parts already detached are
        // skipped, so their loss is not applied twice.
        foreach (Transform child in transform.parent.transform) {
            if (child.name != "Body" && child.name != "Main Camera" && child.name != "Canvas") {
                PlaneCollisionController pCC = child.GetComponent<PlaneCollisionController> ();   
                if (pCC != null) {
                    if (pCC.isAttached) {
                        pCC.health = 0;
                        pCC.isAttached = false;
                        pCC.DestroyedNotBody ();
                    }

                }
            }
        }


        // The true flag marks this spawned object as the body.
        pC.CmdSpawnObjects (this.name, this.transform.position, this.transform.rotation, true, pC.gameObject, cut);
    }

    void DestroyedNotBody () {
        thisColor.color = new Color (1f, 1f, 1f, 0.8f - (health*0.08f));
        if (transform.name == "Elevator") {
            pC.elGone = true;
            // The elevator halves the current lift, while the wing divides it by 1000; repeated
            // losses multiply together.
            pC.liftMultiplier = pC.liftMultiplier / 2;
            pC.pitchMult = 0;
        } else if (transform.name == "Propellor") {
            pC.throttleMultiplier = 0;
        } else if (transform.name == "Wing") {
            pC.wingGone = true;
            pC.liftMultiplier = pC.liftMultiplier/1000;
            pC.rollOffset = Random.Range (-100f, 100f);
            pC.rollMult = 0;
        } else if (transform.name == "Rudder") {
            pC.rudderGone = true;
        }


        pC.CmdSpawnObjects (this.name, this.transform.position, this.transform.rotation, false, pC.gameObject, cut);
    }

    void OnTriggerEnter(Collider other) {

        // A trigger on layer 12 counts as a bullet, so it does gradual damage.
        if (other.gameObject.layer == 12 && pC.isLocalPlayer && isAttached) {
            Collide (true);
        }
    }

    /// <summary>
    /// Only the part's health and look are restored here; PlaneController's multipliers are not
    /// reset.
    /// </summary>
    public void PlaneRespawned () {
        health = 10f;
        thisColor.color = new Color (1f, 1f, 1f, 0.8f - (health*0.08f));
        cut = 0f;
        renderer.material.SetFloat ("_Cutoff", 0f);
        isAttached = true;
    }
}
