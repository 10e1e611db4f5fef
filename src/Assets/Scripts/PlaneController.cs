/*
 * Drives one networked player plane under Unity's legacy networking (UNet). The local player's
 * instance reads keyboard and mouse input in Update, turns it into control-surface forces and
 * swaps the control meshes shown. FixedUpdate then applies thrust, drag, lift and torque to the
 * Rigidbody, using the local-space velocity cached in speeds. FixedUpdate also sends the world
 * velocity to the server as a SyncVar and redraws HUD markers with lead points over objects tagged
 * NonLocalPlayer. Firing, part detachment, explosions, scoring and destruction run on the server:
 * directly when the instance is on the host, and through a Command otherwise. Respawn resets
 * position, multipliers and damage flags and restarts a 60 second cooldown.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// Most per-frame work is guarded by isLocalPlayer, so on each machine only the locally owned plane
/// reads input and receives forces. Remote copies keep their SyncVars and serve as marker targets.
/// </summary>
public class PlaneController : NetworkBehaviour
{
    public Vector3 bulletForce = new Vector3(0f, 0f, 0f);

    /// <summary>
    /// Update moves this by 10 per key press, and only while it is below 100 or above 0, so from
    /// the default 50 it stays on multiples of 10 between 0 and 100.
    /// </summary>
    public int throttle = 50;
    /// <summary>
    /// Scales throttle into forward thrust. At throttle 50 this gives 50 × 0.075 = 3.75 before
    /// altitude losses. Respawn restores it from initThrottle.
    /// </summary>
    public float throttleMultiplier = 0.075f;
    /// <summary>
    /// Torque scales for roll, pitch and yaw input. FixedUpdate multiplies each by its clamped
    /// input force, and Respawn restores them from the init copies taken in Start.
    /// </summary>
    public float rollMult = 3f;
    public float pitchMult = 2f;
    public float yawMult = 50f;
    public float liftMultiplier = 0.1f;
    /// <summary>
    /// Drag coefficients per local axis, each multiplied by the square of the speed along that
    /// axis. xDrag belongs to the nose axis, also feeds lift, and flaps raise it to as much as 1.3
    /// × initXDrag.
    /// </summary>
    public float xDrag = 0.001f;
    public float yDrag = 1f;
    public float zDrag = 1f;
    /// <summary>
    /// Subtracted in the lift terms and used for the HUD speed colours. It keeps this value until
    /// the first flaps key press, after which it is 20 − 3 × flapsVal, giving 20, 17, 14 or 11.
    /// </summary>
    public float stallSpeed = 5f;
    /// <summary>
    /// Fraction of each sideways and vertical drag term that FixedUpdate adds to the forward force.
    /// </summary>
    public float losses = 0.1f;
    public Rigidbody rb;
    /// <summary>
    /// Final scale on all control torque. Its code default is 0, which gives rotation input no
    /// effect unless a value is set on the component.
    /// </summary>
    public float overallMult;

    /// <summary>
    /// Flap notch from 0 to 3, changed with the bracket keys.
    /// </summary>
    public int flapsVal;
    /// <summary>
    /// Forward drag captured in Start before any flap change, so each flap setting is computed from
    /// this base instead of compounding.
    /// </summary>
    public float initXDrag;

    public bool isAlive = true;

    /// <summary>
    /// Physics steps between volleys. FixedUpdate counts fireBrake up to this value, and Update
    /// fires only once it is reached and then zeroes it.
    /// </summary>
    public float frameFireBrake = 5f;
    private float fireBrake = 5f; //Starts at the reset time, this ensures that the first bullet is fired
    
    public bool overWorld = true;       //Check to see if player is over the game world (Bounded by terrain)
    public float offWorldForce = 1f;    //Determines the speed at which players get dragged back into the game world

    public float pitchOffset;       //Offsets applied to motion due to damage sustained
    public float rollOffset;

    /// <summary>
    /// With the rudder gone, FixedUpdate adds a random amount to yawOffset on every physics step.
    /// Respawn clears this flag and the offset.
    /// </summary>
    public bool rudderGone;
    public float yawOffset;

    /// <summary>
    /// Either flag replaces the normal nose force in FixedUpdate with a fixed downward or upward
    /// push.
    /// </summary>
    public bool wingGone;
    public bool elGone;

    //UI Components
    public Text speedText;
    public Text throttleText;
    public Text altitudeText;

    /// <summary>
    /// Spun in Update only while it is still parented to this plane's transform.
    /// </summary>
    public Transform propellorTR;

    /// <summary>
    /// Supplies the crash state, the terrain lookup for spawn heights and the camera transform used
    /// to project HUD markers.
    /// </summary>
    public CameraController cameraController;
    /// <summary>
    /// Fetched from this GameObject in Start. Score, respawn and initial stats all go through its
    /// UpdatePlayerSettings.
    /// </summary>
    public ServerController sC;

    //Prefab Control Surfaces
    public Mesh elUp;
    public Mesh elDown;
    public Mesh elNeutral;

    public MeshFilter eL;

    public Mesh wLeft;
    public Mesh wRight;
    public Mesh wNeutral;

    public MeshFilter wing;

    public Mesh rLeft;
    public Mesh rRight;
    public Mesh rNeutral;

    public MeshFilter rudder;
    public MeshFilter body;

    private float pitchForce;
    private float yawForce;
    private float rollForce;

    /// <summary>
    /// Velocity in the plane's own axes. Index 0 runs along transform.right, the nose direction
    /// used for thrust and spawning; 1 is local y and 2 is local z. Rebuilt every physics step and
    /// first filled in Start, so Update can read it on the first frame.
    /// </summary>
    private float[] speeds;


    /// <summary>
    /// World-space velocity, written by the owner each physics step. SyncVars only flow from server
    /// to clients, so a client also sends it through CmdUpdateVelocities. Other players read it in
    /// MarkPlayers to place lead markers.
    /// </summary>
    [SyncVar] public Vector3 velocities;

    Vector3 locVel;
    /// <summary>
    /// Copy of speeds[0] taken in Update. FixedUpdate reads this copy for the torque speed factor,
    /// so it lags the physics value by up to one frame.
    /// </summary>
    private float x;

    //Initial values
    public float initYaw;
    public float initPitch;
    public float initRoll;
    public float initThrottle;
    public float initLift;

    //Networked Objects
    public Dictionary<string, GameObject> spawnablePrefabs;


    public GameObject netWing;
    public GameObject netBody;
    public GameObject netRudder;
    public GameObject netProp;
    public GameObject netEl;
    public GameObject netBullet;

    /// <summary>
    /// HUD objects keyed by the tracked player or target GameObject. MarkPlayers creates them on
    /// first sight and destroys them once the key is no longer found with the NonLocalPlayer tag.
    /// </summary>
    Dictionary<GameObject, GameObject> playerMarkers;
    Dictionary<GameObject, GameObject> shooterMarkers;
    Dictionary<GameObject, GameObject> nameTags;

    public Sprite markerImg;
    public Sprite shootMarkerImg;
    public Sprite targetMarkerImg;
    public Sprite targetShootMarkerImg;
    public GameObject parentPanel;

    //Values independent to the Canvas
    float canvasScale;
    /// <summary>
    /// Panel size in world units (rect size times scale), set in Start. MarkPlayers compares
    /// projected positions against these values and divides by canvasScale to get panel-local
    /// coordinates.
    /// </summary>
    float canvasWidth;
    float canvasHeight;

    /// <summary>
    /// The five visible parts. Respawn resets each part's layer and notifies its
    /// PlaneCollisionController.
    /// </summary>
    public List<GameObject> planeObjects;

    //HUD cursor
    public RectTransform cursor;
    public RectTransform cursorHit;

    public bool isFiring;

    /// <summary>
    /// Shown on the HUD. It is the base value sent when adding score or applying the respawn
    /// penalty.
    /// </summary>
    public int scoreLocal;
    public Text scoreText;

    public GameObject particleObject;
    public GameObject nameTagPrefab;

    /// <summary>
    /// Synced to all clients. The host sets it directly, a client sets it through CmdSetUsername,
    /// and MarkPlayers writes it into name tags.
    /// </summary>
    [SyncVar] public string username;

    //Settings
    public Slider sensSlider;
    public Slider linSlider;
    /// <summary>
    /// Amount added to a control force while a key is held. The forces are zeroed every frame, so a
    /// value of 1 or more gives full deflection at once and smaller values give partial deflection.
    /// </summary>
    private float linearity;
    public float sensitivity;
    public bool showingSettings;
    public GameObject settingsPanel;

    private void Awake()
    {

    }

    // Use this for initialization
    void Start()
    {
        //Creates dictionary of prefabs that can be spawned on the network
        spawnablePrefabs = new Dictionary<string, GameObject>();
        // These keys are the strings passed to CmdSpawnObjects; CmdSpawnBullets uses the "Bullet"
        // key directly.
        spawnablePrefabs.Add("Body", netBody);
        spawnablePrefabs.Add("Elevator", netEl);
        spawnablePrefabs.Add("Propellor", netProp);
        spawnablePrefabs.Add("Rudder", netRudder);
        spawnablePrefabs.Add("Wing", netWing);
        spawnablePrefabs.Add("Bullet", netBullet);

        // Created on every instance, though only the local player's MarkPlayers fills them.
        playerMarkers = new Dictionary<GameObject, GameObject>();
        shooterMarkers = new Dictionary<GameObject, GameObject>();
        nameTags = new Dictionary<GameObject, GameObject>();

        planeObjects = new List<GameObject>();
        planeObjects.Add(body.gameObject);
        planeObjects.Add(rudder.gameObject);
        planeObjects.Add(wing.gameObject);
        planeObjects.Add(propellorTR.gameObject);
        planeObjects.Add(eL.gameObject);

        sC = this.gameObject.GetComponent<ServerController>();
        if (isLocalPlayer)
        {
            // Captured before any flap change, so flap drag is always computed from the value
            // without flaps.
            initXDrag = xDrag;

            // The respawn key and button stay locked for the first 60 seconds after spawning
            // unless the plane crashes.
            respawnCooldown = StartCoroutine(RespawnCooldown());

            //Load previous sensitivity saves
            linearity = PlayerPrefs.GetFloat("lin", 1);
            sensitivity = PlayerPrefs.GetFloat("sens", 0.5f);
            linSlider.value = linearity;
            sensSlider.value = sensitivity;


            //Send entered username to this server and save with all players (Send servers username to server)
            network = GameObject.Find("Network").GetComponent<NetworkRoomController>();
            string name = network.username;
            if (isServer){network.thisServer = true; username = name;}
            else{CmdSetUsername(name);}
            // Registers the server handler for message id 1002, the id SendVelocity sends on.
            NetworkServer.RegisterHandler(1002, OnServerReceiveVelocity);
            

            //Set dimensional values of the canvas (to determine scale of HUD indicators)
            RectTransform panelRect = parentPanel.GetComponent<RectTransform>();
            canvasScale = panelRect.localScale.x;
            canvasHeight = panelRect.rect.height * canvasScale;
            canvasWidth = panelRect.rect.width * canvasScale;

            //Record initial values (these so not change)
            initYaw = yawMult;
            initPitch = pitchMult;
            initRoll = rollMult;
            initThrottle = throttleMultiplier;
            initLift = liftMultiplier;

            propNoise = this.gameObject.GetComponent<AudioSource>();    //Retrieves Audio Source Component

            //Sets the propeller noise settings
            propNoise.pitch = .50f + throttle / 100f;
            propNoise.volume = .20f + throttle / 200f;

            // rb must be assigned before StartPosRot, which writes its velocity.
            rb = GetComponent<Rigidbody>();
            StartPosRot();

            //Convert velocity to local axis
            locVel = transform.InverseTransformDirection(rb.velocity);
            // Fills speeds before the first Update reads speeds[0].
            speeds = new float[] { locVel.x, locVel.y, locVel.z }; //Sets speeds in terms of itself

            x = speeds[0];

            //Update the initial values
            throttleText.text = "" + throttle;

            // MarkPlayers and SetCursorHitTime find planes by these tags. Tags are assigned per
            // machine, so a plane is LocalPlayer on its owner's machine and NonLocalPlayer
            // everywhere else.
            this.gameObject.tag = "LocalPlayer";

            // Reports a fresh, fully intact player with score 0 to the ServerController.
            sC.UpdatePlayerSettings(new ServerController.PlayerStatList() { playerID = sC.netId, isAlive = true, eA = true, rA = true, bA = true, wA = true, pA = true, score = 0 });
        }
        else
        {
            // Remote copies turn off their camera and AudioListener, so each machine renders and
            // hears only from its own plane.
            cameraController.gameObject.GetComponent<Camera>().enabled = false;
            cameraController.gameObject.GetComponent<AudioListener>().enabled = false;


            this.gameObject.tag = "NonLocalPlayer";
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (isLocalPlayer)
        {
            x = speeds[0];
            if (Input.GetKeyDown(KeyCode.R))
            {
                // Respawn still checks the crash state and the cooldown, so this key does nothing
                // while respawning is locked.
                Respawn();
            }
            if (Input.GetKeyDown(KeyCode.X))
            {
               StopGame();
            }
            if (!cameraController.isCrashed)
            {
                // A detached propeller is no longer a child of this transform and stops spinning.
                // At throttle 50 it turns 50 × 1.13 + 20 = 76.5 degrees per frame.
                if (propellorTR.parent == transform)
                {
                    propellorTR.Rotate(Vector3.forward * (throttle * 1.13f + 20f), Space.Self);
                }

                //Flight control and soft lock control systems
                pitchForce = 0;
                rollForce = 0f;
                yawForce = 0f;

                if (Input.GetKeyDown(KeyCode.UpArrow) && throttle < 100)
                {
                    throttle += 10;
                    throttleText.text = "" + throttle;

                    propNoise.pitch = .50f + throttle / 100f;
                    propNoise.volume = .20f + throttle / 200f;
                }
                else if (Input.GetKeyDown(KeyCode.DownArrow) && throttle > 0)
                {
                    throttle -= 10;
                    throttleText.text = "" + throttle;

                    propNoise.pitch = .50f + throttle / 100f;
                    propNoise.volume = .20f + throttle / 200f;
                }

                if (Input.GetKey(KeyCode.W))
                {
                    // W pushes pitch negative and S positive. Each branch adds linearity once and
                    // then clamps, so linearity 0.4 gives ±0.4 and linearity 1.5 is clamped to ±1.
                    if (pitchForce > -1)
                    {
                        pitchForce -= this.linearity;
                    }
                    if (pitchForce <= -1)
                    {
                        pitchForce = -1f;
                    }
                    eL.mesh = elDown;
                }
                else if (Input.GetKey(KeyCode.S))
                {
                    if (pitchForce < 1)
                    {
                        pitchForce += this.linearity;
                    }
                    if (pitchForce >= 1)
                    {
                        pitchForce = 1f;
                    }
                    eL.mesh = elUp;
                }
                else
                {
                    eL.mesh = elNeutral;
                }
                if (Input.GetKey(KeyCode.A))
                {
                    if (rollForce < 1)
                    {
                        rollForce += this.linearity;
                    }
                    if (rollForce >= 1)
                    {
                        rollForce = 1f;
                    }
                    wing.mesh = wLeft;
                }
                else if (Input.GetKey(KeyCode.D))
                {
                    if (rollForce > -1)
                    {
                        rollForce -= this.linearity;
                    }
                    if (rollForce <= -1)
                    {
                        rollForce = -1f;
                    }
                    wing.mesh = wRight;
                }
                else
                {
                    wing.mesh = wNeutral;
                }
                // Yaw also banks the plane by a quarter of the yaw force. This is added after roll
                // is clamped, so A held together with E at full linearity gives a roll of 1 + 0.25
                // = 1.25.
                if (Input.GetKey(KeyCode.Q))
                {
                    if (yawForce > -1)
                    {
                        yawForce -= this.linearity;
                    }
                    if (yawForce <= -1)
                    {
                        yawForce = -1f;
                    }
                    rollForce += yawForce / 4;
                    rudder.mesh = rLeft;
                }
                else if (Input.GetKey(KeyCode.E))
                {
                    if (yawForce < 1)
                    {
                        yawForce += this.linearity;
                    }
                    if (yawForce >= 1)
                    {
                        yawForce = 1f;
                    }
                    rollForce += yawForce / 4;
                    rudder.mesh = rRight;
                }
                else
                {
                    rudder.mesh = rNeutral;
                }
                // A mouse press starts firing only when the pointer is not over a UI element, so
                // clicking HUD buttons does not shoot. Space works regardless, and releasing
                // either input stops firing.
                if ((Input.GetMouseButtonDown(0) && !(EventSystem.current.IsPointerOverGameObject())) || Input.GetKeyDown(KeyCode.Space))
                {
                    this.SetFiring(true);
                }
                else if (Input.GetMouseButtonUp(0) || Input.GetKeyUp(KeyCode.Space))
                {
                    this.SetFiring(false);
                }
                // Each notch lowers stall speed by 3 and raises forward drag by 10%. For example,
                // flapsVal 2 gives stallSpeed 14 and xDrag 1.2 × initXDrag.
                if (Input.GetKeyDown(KeyCode.LeftBracket) && flapsVal > 0)     //Flaps--
                {
                    flapsVal--;
                    stallSpeed = 20f - (flapsVal * 3f);
                    xDrag = initXDrag * (1f + (flapsVal / 10f));
                }
                else if (Input.GetKeyDown(KeyCode.RightBracket) && flapsVal < 3)  //Flaps++
                {
                    flapsVal++;
                    stallSpeed = 20f - (flapsVal * 3f);
                    xDrag = initXDrag * (1f + (flapsVal / 10f));
                }

                // Volleys are limited by fireBrake, which only FixedUpdate raises, so with the
                // defaults a volley needs 5 physics steps after the previous one. The Command runs
                // on the server.
                if (isFiring)
                {
                    if (this.fireBrake >= this.frameFireBrake)
                    {
                        CmdSpawnBullets(this.gameObject, this.speeds[0], this.rb.angularVelocity, Time.time, this.netId);
                        fireBrake = 0f;
                    }
                }
            }

            // The countdown runs locally. At zero the value is written through the server, which
            // owns the SyncVar, so the synced value also becomes 0.
            if(cursorHitTime > 0)
            {
                cursorHit.gameObject.SetActive(true);
                cursorHitTime--;
                if (cursorHitTime <= 0)
                {
                    SetCursorHitTime(0, this.netId);
                }
            }
            else
            {
                cursorHit.gameObject.SetActive(false);
                cursorHitTime = 0;
            }

            //HUD logic
            speedText.text = Mathf.RoundToInt(speeds[0]) + "";
            scoreText.text = "" + scoreLocal;
            altitudeText.text = Mathf.RoundToInt(transform.position.y) + "";
            float height = transform.position.y;
            // For reference, ElevationLosses(1150, 10.3) is about 0.30, so at the red threshold
            // thrust and lift are cut to roughly a third.
            if (height >= 1150f)
            {
                altitudeText.color = Color.red;
            }
            else if (height >= 1000f)
            {
                altitudeText.color = Color.yellow;
            }
            else
            {
                altitudeText.color = Color.white;
            }
            // Low and high speeds both warn. With stallSpeed 20 the readout is red up to 25,
            // yellow up to 35, white below 85, yellow from 85 and red from 110.
            if (x <= (stallSpeed + 5f))
            {
                speedText.color = Color.red;
            }
            else
            {
                if (x <= (stallSpeed + 15f))
                {
                    speedText.color = Color.yellow;
                }
                else
                {
                    if (x >= 110f)
                    {
                        speedText.color = Color.red;
                    }
                    else
                    {
                        if (x >= 85f)
                        {
                            speedText.color = Color.yellow;
                        }
                        else
                        {
                            speedText.color = Color.white;
                        }
                    }
                }
            }
        }
    }


    /// <summary>
    /// Logistic curve that scales control torque by forward speed. It is about 0.047 just above 0,
    /// 0.5 at 12 and nearly 1 at 37. Past 37 it falls to 0.5 at 120 and toward 0 beyond. At 0 and
    /// below the sign flips: 0 gives about −0.047 and −12 gives −0.5, which reverses control
    /// response.
    /// </summary>
    private float SpeedMultiplier(float speed)
    {
        float res = 0f;
        if (speed <= 0f)    //Early World effect on flightspeed
        {
            res = -1f / (1f + (Mathf.Exp(speed/ 4f + 3f)));
        }
        else
        {
            if (speed <= 37f)  //Below term speed
            {
                res = 1f / (1f + (Mathf.Exp(-speed / 4f + 3f)));
            }
            else          //Above term speed
            {
                if (speed > 37f)
                {
                    res = 1 / (1 + (Mathf.Exp(speed / 2f - 60f)));
                }
            }
        }
        return res;
    }

    private void FixedUpdate()
    {
        //Increments fire brake so it can be fired
        if(fireBrake< frameFireBrake)
        {
            fireBrake++;
        }
        if (isLocalPlayer)
        {
            // Markers are redrawn on every physics step rather than every frame.
            MarkPlayers();

            velocities = rb.velocity;

            // On the host the SyncVar write already replicates; a client has to send the value
            // through a Command.
            if (!isServer)
            {
                CmdUpdateVelocities(velocities);
            }

            locVel = transform.InverseTransformDirection(velocities);

            speeds = new float[] { locVel.x, locVel.y, locVel.z }; //Sets speeds in terms of itself

            if (!cameraController.isCrashed)
            {
                // Thrust acts only along the nose axis: throttle 50 × 0.075 = 3.75 near the
                // ground, halved at height 1061 by ElevationLosses.
                float[] forces = new float[] { throttle * throttleMultiplier * ElevationLosses(transform.position.y, 10.3f), 0f, 0f }; //initialized with the thrust values

                //Factors of air resistance opposing the movement of the aircraft
                float[] dragPlaneFactors = new float[] { xDrag, yDrag, zDrag }; //Drag values that counteract the movement


                // Each axis gets a drag of v² × coefficient against its direction of motion, and a
                // losses fraction of the sideways and vertical drag is added to forward force. On
                // the nose axis the same v² × xDrag term also makes lift. For example, at 50
                // forward with xDrag 0.001 and stallSpeed 20, lift is (2.5 − 20) × 0.1 = −1.75
                // before altitude scaling.
                for (int n = 0; n <= 2; n++)
                {
                    float factor = speeds[n] * speeds[n] * dragPlaneFactors[n]; //Drag Coefficients of WG*WG

                    if (n != 0)
                    {
                        forces[n] += -factor * Mathf.Sign(speeds[n]);
                        forces[0] += factor * losses;
                    }
                    else
                    {
                        //Thrust Factors/Drag Factors of the engine
                        forces[0] += -factor * Mathf.Sign(speeds[0]);
                        //Applies Lift over the vertical elevation axis
                        forces[1] += (Mathf.Sign(speeds[0]) * factor - stallSpeed) * liftMultiplier * ElevationLosses(transform.position.y, 10.3f);
                    }
                }

                Vector3 axialForces = new Vector3(forces[0], forces[1], forces[2]);

                if (rudderGone)
                {
                    // yawOffset changes by up to ±2 on each physics step and is only reset by
                    // Respawn.
                    yawOffset += UnityEngine.Random.Range(-2f, 2f);
                }

                float sSM = SpeedMultiplier(x);

                // Exactly one nose force is chosen per step, applied in world space 10 units along
                // the nose so it also pitches the plane. Off the world, the force pulls
                // horizontally toward the origin in proportion to distance: at (500, y, −200) it
                // is (−500, 0, 200) × offWorldForce.
                if (!overWorld)
                {
                    rb.AddForceAtPosition(new Vector3(-this.transform.position.x, 0f, -this.transform.position.z) * offWorldForce, this.transform.position + this.transform.TransformDirection(10f, 0, 0));
                }
                else if ((wingGone)&&(elGone))    //Both
                {
                    rb.AddForceAtPosition(new Vector3(0f,-.05f,0f), this.transform.position + this.transform.TransformDirection(10f, 0, 0));
                }
                else if(wingGone)   //Left Wing
                { 
                    rb.AddForceAtPosition(new Vector3(0f, -.1f, 0f), this.transform.position + this.transform.TransformDirection(10f, 0, 0));
                }
                else if(elGone) //Elevation
                {
                    rb.AddForceAtPosition(new Vector3(0f, .05f, 0f), this.transform.position + this.transform.TransformDirection(10f, 0, 0));
                }
                else //No damage
                {
                    // With no damage this force grows with speed above stall. With stallSpeed 20
                    // and x 60 it is 0.0021 × 40 − 0.1 = −0.016, and it crosses zero near x 67.6.
                    float LiftFactor = (float)(0.0021 * (x - (stallSpeed)) - 0.1);

                    rb.AddForceAtPosition(new Vector3(0f, LiftFactor, 0f), this.transform.position + this.transform.TransformDirection(10f, 0, 0));
                }

                // The components follow the local axes: roll about x (the nose), yaw about y and
                // pitch about z. Damage offsets are added before scaling, so they are also scaled
                // by fixedDeltaTime, sSM and overallMult.
                Vector3 rotationForces = new Vector3(rollForce*rollMult + rollOffset, yawForce*yawMult + yawOffset, pitchForce*pitchMult + pitchOffset) * Time.fixedDeltaTime * sSM * overallMult;

                // Both calls use local axes, so axialForces, built from speeds, acts along the
                // plane's own x, y and z.
                rb.AddRelativeTorque(rotationForces);
                rb.AddRelativeForce(axialForces);
            }
        }
    }

    /// <summary>
    /// Logistic falloff with height: 1 / (1 + e^(h / (10·num) − num)). With num 10.3 it is about 1
    /// at ground level, 0.5 at height 1061 and about 0.30 at 1150.
    /// </summary>
    public float ElevationLosses(float height, float num)
    {
        return 1f / (1f + Mathf.Exp((height / (num * 10f)) - num));
    }

    bool isRespawnable = false;
    public Button respawnButton;
    Coroutine respawnCooldown;

    private NetworkRoomController network;

    //Sounds
    public AudioClip metalSound;
    public AudioClip dirtSound;
    public AudioClip crashSound;
    public AudioSource propNoise;

    public GameObject muzzleFlash;

    /// <summary>
    /// Locks the respawn button and key for 60 seconds. Respawn stops any running copy before
    /// starting a new one, so two timers never overlap.
    /// </summary>
    public IEnumerator RespawnCooldown()
    {
        respawnButton.interactable = false;
        isRespawnable = false;
        yield return new WaitForSeconds(60.0f);
        respawnButton.interactable = true;
        isRespawnable = true;
    }

    public void Respawn()
    {
        if (cameraController.isCrashed || isRespawnable)
        {
            propNoise.Play();
        
            if (respawnCooldown != null)
            {
                StopCoroutine(respawnCooldown);
            }
            respawnCooldown = StartCoroutine(RespawnCooldown());
            Debug.Log("new pos");
            // Remote instances skip the transform and Rigidbody reset, but still reset part layers
            // and report to the ServerController.
            if (isLocalPlayer)
            {
                StartPosRot();
                cameraController.plane = this.gameObject; //camera no longer looks at a dead plane
                cameraController.ResetClicked();
                //Reset to initial values
                throttleMultiplier = initThrottle;
                liftMultiplier = initLift;
                pitchMult = initPitch;
                rollMult = initRoll;
                yawMult = initYaw;
                SetFiring(false);
                rudderGone = false;
                wingGone = false;
                elGone = false;
                pitchOffset = 0;
                rollOffset = 0;
                yawOffset = 0;

                // These are fixed values rather than saved ones, so any other settings on this
                // Rigidbody are overwritten on each respawn.
                rb.mass = 1.5f; //Positive Mass
                rb.drag = 0f;
                rb.angularDrag = 1f;
                rb.useGravity = true;
                rb.isKinematic = false;
            }

            // Every part needs a PlaneCollisionController; otherwise GetComponent returns null and
            // the call throws.
            foreach (GameObject item in planeObjects)
            {
                item.gameObject.layer = 8; //Set back to default layer                
                item.GetComponent<PlaneCollisionController>().PlaneRespawned();
            }
            // Reports the plane as alive and intact, with a 15 point respawn penalty taken from
            // scoreLocal.
            sC.UpdatePlayerSettings(new ServerController.PlayerStatList() { playerID = sC.netId, isAlive = true, eA = true, rA = true, bA = true, wA = true, pA = true, score = this.scoreLocal - 15 });
        }
    }

    /// <summary>
    /// Picks a random integer x from −3000 to 999 and z from −2000 to 1999, at 150 to 300 above the
    /// terrain sampled there. The yaw from atan, plus 180 when x is positive, points
    /// transform.right horizontally at the world origin. At (−1000, y, 1000), atan gives 45°, and
    /// Euler(0, 45, 0) × right is (0.707, 0, −0.707), which points toward the origin.
    /// </summary>
    private Vector3[] NewPos()
    {
        //NB: The y positions are high (above the world requirements) - The camera needs to snap to the world.
        //The plane indicator doesn't need this however
        Vector3 pos = new Vector3(UnityEngine.Random.Range(-3000, 1000), 0, UnityEngine.Random.Range(-2000, 2000));
        float terrainY = cameraController.GetClosestCurrentTerrain(pos).SampleHeight(pos);
        pos.y = UnityEngine.Random.Range(terrainY + 150f, terrainY + 300);
        //Orientation such that it doesn't face the center of the world
        Vector3 rot = Vector3.zero;
        float yawRot = Mathf.Atan(-pos.z / pos.x) * 57.2958f; //Converts radians to angles;

        if (pos.x > 0)
        {
            yawRot += 180f;
        }
        rot.y = yawRot;
        return new Vector3[] { pos, rot };
    }

    /// <summary>
    /// Rerolls until nothing is hit within 200 ahead or 100 behind along the nose direction and the
    /// height is at most 950. It then launches the plane at 30 along transform.right with no spin.
    /// </summary>
    void StartPosRot()
    {
        if (isLocalPlayer)
        {
            //Spawn in random locations on the world map
            Vector3[] posRot = NewPos();
            Vector3 pos = posRot[0];
            Vector3 rot = posRot[1];

            Vector3 faceDir = Quaternion.Euler(rot) * Vector3.right;
            bool faceWall = Physics.Raycast(pos, faceDir, 200f);
            bool behindWall = Physics.Raycast(pos, -faceDir, 100f);
            while (faceWall || behindWall || pos.y > 950f) //Don't spawn directly antagonising another player, or obstacle, or high up inaccessible terrain
            {
                Debug.Log("New Spawn Location");
                posRot = NewPos();
                pos = posRot[0];
                rot = posRot[1];
                faceDir = Quaternion.Euler(rot) * Vector3.right;
                faceWall = Physics.Raycast(pos, faceDir, 200f);
                behindWall = Physics.Raycast(pos, -faceDir, 100f);
            }
            transform.position = pos;
            transform.eulerAngles = rot;
            rb.velocity = transform.right * 30f;
            rb.angularVelocity = Vector3.zero;
        }
    }

    /// <summary>
    /// Server spawn of a detached part. The part receives this plane's netId, controller and cutVal
    /// before NetworkServer spawns it with authority for planePlayer. It then inherits this plane's
    /// velocity and spin, so it carries on along the same path. When the body is spawned, the
    /// server's camera controller follows it.
    /// </summary>
    [Command]
    public void CmdSpawnObjects(string oSpawn, Vector3 pos, Quaternion rot, bool isBody, GameObject planePlayer, float cutVal)
    {
        GameObject obj = Instantiate(spawnablePrefabs[oSpawn], pos, rot);

        NetworkPartController NPC = obj.GetComponent<NetworkPartController>();
            NPC.parentNetID = this.netId;
            NPC.planeController = this;
            NPC.cutVal = cutVal;

        NetworkServer.SpawnWithClientAuthority(obj,planePlayer);
        Rigidbody rb = obj.GetComponent<Rigidbody>();
        rb.velocity = this.rb.velocity;
        rb.angularVelocity = this.rb.angularVelocity;

        //Set the camera to look at the new body
        if (isBody)
        {
            cameraController.plane = obj;
        }
    }

    /// <summary>
    /// Spawns four bullets and four muzzle flashes parented to the firing plane. They sit 10 ahead
    /// of the origin, at ±2 sideways or ±1 vertically; bulletDelay is 0, so the speed term adds
    /// nothing. Rotations are divided by 5, so (3, −2, 0) becomes (0.6, −0.4, 0).
    /// </summary>
    [Command]
    public void CmdSpawnBullets(GameObject plane, float speed, Vector3 rVel,float calledTime,NetworkInstanceId senderID)
    {
        float bulletDelay = 0f;
        Vector3[] bulletPositions = { new Vector3(10 + speed * bulletDelay, 0f, 2f), new Vector3(10 + speed * bulletDelay, 0f, -2f), new Vector3(10 + speed * bulletDelay, 1f, 0f), new Vector3(10 + speed * bulletDelay, -1f, 0f) };
        Vector3[] bulletRotations = { new Vector3(3f, -2f, 0f), new Vector3(3f, 2f, 0f), new Vector3(3f, 0f, 1f), new Vector3(3f, 0f, -1f) };

        for (int i = 0; i < 4; i++)
        {
            GameObject obj = Instantiate(spawnablePrefabs["Bullet"]);
            BulletController bulCont = obj.GetComponent<BulletController>();
            PlaneController planeCont = plane.GetComponent<PlaneController>();
            bulCont.planeController = planeCont;
            
            bulCont.senderID = senderID;
            bulCont.position = bulletPositions[i];
            bulCont.rotation = bulletRotations[i]/5f;

            obj.transform.parent = plane.transform;
            NetworkServer.SpawnWithClientAuthority(obj, plane);

            //Muzzle Flash
            GameObject mFlash = Instantiate(muzzleFlash);
            MuzzleFlashController mFlashCont = mFlash.GetComponent<MuzzleFlashController>();
            mFlashCont.planeController = planeCont;
            mFlashCont.senderID = senderID;
            mFlashCont.position = bulletPositions[i];
            mFlashCont.position.x -= 3f;    //Centers the muzzle flash better
            mFlashCont.rotation = bulletRotations[i]/5f;
            // Only the first of the four flashes plays sound, giving one shot sound per volley.
            if (i == 0)
            {
                mFlashCont.isSound = true;
            }
            

            mFlash.transform.parent = plane.transform;
            NetworkServer.SpawnWithClientAuthority(mFlash, plane);
        }
    }

    /// <summary>
    /// Frames left to show the hit cursor. SetCursorHitTime writes it on the server, and Update
    /// counts it down locally.
    /// </summary>
    [SyncVar] public int cursorHitTime = 0;

    public void SetFiring(bool firing)
    {
        isFiring = firing;
    }

    //Places HUD markers over other players, with a lead marker showing where to shoot
    public void MarkPlayers()
    {
        GameObject[] players = GameObject.FindGameObjectsWithTag("NonLocalPlayer");

        //Aiming cursor sits 200 units in front of the plane
        Vector3 aimPoint = cameraController.transform.InverseTransformPoint(transform.position + transform.TransformDirection(200f, 0f, 0f));
        aimPoint = aimPoint * 5.55f / 200f;
        Vector2 cursorPos = new Vector2(aimPoint.x, aimPoint.y) / canvasScale;
        cursor.localPosition = cursorPos;
        cursorHit.localPosition = cursorPos;

        //Remove markers of players that have left
        List<GameObject> lostPlayers = new List<GameObject>();
        foreach (KeyValuePair<GameObject, GameObject> marker in playerMarkers)
        {
            if (!players.Contains(marker.Key))
            {
                lostPlayers.Add(marker.Key);
            }
        }
        foreach (GameObject lost in lostPlayers)
        {
            Destroy(playerMarkers[lost]);
            playerMarkers.Remove(lost);
        }

        List<GameObject> lostShooters = new List<GameObject>();
        foreach (KeyValuePair<GameObject, GameObject> marker in shooterMarkers)
        {
            if (!players.Contains(marker.Key))
            {
                lostShooters.Add(marker.Key);
            }
        }
        foreach (GameObject lost in lostShooters)
        {
            Destroy(shooterMarkers[lost]);
            shooterMarkers.Remove(lost);
        }

        List<GameObject> lostTags = new List<GameObject>();
        foreach (KeyValuePair<GameObject, GameObject> tag in nameTags)
        {
            if (!players.Contains(tag.Key))
            {
                lostTags.Add(tag.Key);
            }
        }
        foreach (GameObject lost in lostTags)
        {
            Destroy(nameTags[lost]);
            nameTags.Remove(lost);
        }

        foreach (GameObject player in players)
        {
            Vector3 playerVel = default(Vector3);
            PlaneController playerCont = null;
            // GetComponent returns null for objects without a PlaneController, so reading
            // velocities throws and the catch reads the target's velocities instead.
            try
            {
                playerCont = player.GetComponent<PlaneController>();
                playerVel = playerCont.velocities;
            }
            catch
            {
                //Targets are not planes
                playerVel = player.GetComponent<NetworkTargetController>().velocities;
            }

            //Time for a bullet to reach the player, used to lead the shot
            float leadTime = Mathf.Abs(Vector3.Magnitude(transform.position - player.transform.position)) / (1000f + speeds[0]);
            Vector3 screenPos = cameraController.transform.InverseTransformPoint(player.transform.position);
            Vector3 leadPos = cameraController.transform.InverseTransformPoint(player.transform.position + playerVel * leadTime);
            screenPos = screenPos * 5.55f / Mathf.Abs(screenPos.z);
            leadPos = leadPos * 5.55f / Mathf.Abs(leadPos.z);

            // Only objects in front of the camera and within the panel's width and height get
            // visible markers. Others that already have markers are hidden, not destroyed.
            if (screenPos.z > 0f && Mathf.Abs(screenPos.x) <= canvasWidth && Mathf.Abs(screenPos.y) <= canvasHeight)
            {
                Vector2 markerPos = new Vector2(screenPos.x / canvasScale, screenPos.y / canvasScale);
                Vector2 shootPos = new Vector2(leadPos.x / canvasScale, leadPos.y / canvasScale);

                if (!playerMarkers.ContainsKey(player))
                {
                    GameObject marker = new GameObject();
                    Image markerImage = marker.AddComponent<Image>();
                    markerImage.sprite = markerImg;
                    RectTransform markerRect = marker.GetComponent<RectTransform>();
                    markerRect.SetParent(parentPanel.transform);
                    markerRect.localPosition = new Vector3(markerPos.x, markerPos.y, 0f);
                    markerRect.localEulerAngles = Vector3.zero;
                    markerRect.localScale = new Vector3(0.2f, 0.2f, 0.2f);
                    if (player.gameObject.layer == 11)  //Targets
                    {
                        markerImage.sprite = targetMarkerImg;
                        markerRect.localScale = new Vector3(0.1f, 0.1f, 0.1f);
                    }
                    marker.SetActive(true);
                    playerMarkers.Add(player, marker);

                    GameObject shootMarker = new GameObject();
                    Image shootImage = shootMarker.AddComponent<Image>();
                    shootImage.sprite = shootMarkerImg;
                    RectTransform shootRect = shootMarker.GetComponent<RectTransform>();
                    shootRect.SetParent(parentPanel.transform);
                    shootRect.localPosition = new Vector3(shootPos.x, shootPos.y, 0f);
                    shootRect.localEulerAngles = Vector3.zero;
                    shootRect.localScale = new Vector3(0.2f, 0.2f, 0.2f);
                    if (player.gameObject.layer == 11)  //Targets
                    {
                        shootImage.sprite = targetShootMarkerImg;
                        shootRect.localScale = new Vector3(0.1f, 0.1f, 0.1f);
                    }
                    shootMarker.SetActive(true);
                    shooterMarkers.Add(player, shootMarker);
                }
                else
                {
                    playerMarkers[player].SetActive(true);
                    shooterMarkers[player].SetActive(true);
                    RectTransform markerRect = playerMarkers[player].GetComponent<RectTransform>();
                    markerRect.localPosition = new Vector3(markerPos.x, markerPos.y, 0f);
                    markerRect.localEulerAngles = Vector3.zero;
                    RectTransform shootRect = shooterMarkers[player].GetComponent<RectTransform>();
                    // For example, a last x of 100 and a new x of 60 place the marker at 80.
                    Vector3 lastShootPos = shootRect.localPosition;
                    //Averaged with the last position to smooth the lead marker
                    shootRect.localPosition = new Vector3(lastShootPos.x + shootPos.x, lastShootPos.y + shootPos.y, 0f) / 2f;
                    shootRect.localEulerAngles = Vector3.zero;
                }

                // Objects on layer 11 get no name tag. The tag sits 20 above the marker, and its
                // username is refreshed each step so a SyncVar value that arrives later still
                // shows.
                if (player.gameObject.layer != 11)
                {
                    if (!nameTags.ContainsKey(player))
                    {
                        GameObject nameTag = Instantiate(nameTagPrefab);
                        nameTag.GetComponent<Text>().text = player.gameObject.GetComponent<PlaneController>().username;
                        RectTransform tagRect = nameTag.GetComponent<RectTransform>();
                        tagRect.SetParent(parentPanel.transform);
                        tagRect.localPosition = new Vector3(markerPos.x, markerPos.y + 20f, 0f);
                        tagRect.localEulerAngles = Vector3.zero;
                        tagRect.localScale = new Vector3(1f, 1f, 1f);
                        nameTag.SetActive(true);
                        nameTags.Add(player, nameTag);
                    }
                    else
                    {
                        nameTags[player].SetActive(true);
                        RectTransform tagRect = nameTags[player].GetComponent<RectTransform>();
                        nameTags[player].GetComponent<Text>().text = player.gameObject.GetComponent<PlaneController>().username;
                        tagRect.localPosition = new Vector3(markerPos.x, markerPos.y + 20f, 0f);
                        tagRect.localEulerAngles = Vector3.zero;
                    }
                }

                //Hide markers of dead players
                try
                {
                    // For targets playerCont is null, so this throws and the catch leaves their
                    // markers visible. A dead plane's markers are hidden here after being
                    // positioned above.
                    if (!playerCont.isAlive)
                    {
                        playerMarkers[player].SetActive(false);
                        shooterMarkers[player].SetActive(false);
                        nameTags[player].SetActive(false);
                    }
                }
                catch
                {
                }
            }
            else if (playerMarkers.ContainsKey(player))
            {
                playerMarkers[player].SetActive(false);
                shooterMarkers[player].SetActive(false);
                // Objects on layer 11 never get a name tag, so the lookup is skipped for them.
                if (player.gameObject.layer != 11)
                {
                    nameTags[player].SetActive(false);
                }
            }
        }
    }

    public void DestroyObjectFunc(GameObject _obj)
    {
        // NetworkServer.Destroy only works on the server, so a client asks through
        // CmdDestroyObject.
        if (isServer)
        {
            DestroyObject(_obj);
            return;
        }
        if (!isServer)
        {
            CmdDestroyObject(_obj);
        }
    }

    public void DestroyObject(GameObject _obj)
    {
        NetworkServer.Destroy(_obj);
    }

    [Command]
    private void CmdDestroyObject(GameObject obj)
    {
        DestroyObject(obj);
    }

    public void AddScore(int num, NetworkInstanceId id)
    {
        // The new total is this instance's scoreLocal plus num, computed on the server and sent to
        // the ServerController.
        if (isServer)
        {
            ChangeScore(num, id, scoreLocal);
            return;
        }
        CmdAddScore(num, id, scoreLocal);
    }

    [Command]
    private void CmdAddScore(int num, NetworkInstanceId id, int cScore)
    {
        ChangeScore(num, id, cScore);
    }

    private void ChangeScore(int num, NetworkInstanceId id, int cScore)
    {
        sC.UpdatePlayerSettings(new ServerController.PlayerStatList() { playerID = sC.netId, isAlive = true, eA = true, rA = true, bA = true, wA = true, pA = true, score = cScore + num });
    }

    public void SpawnParticlesFunc(Vector3 pos, bool isHit, bool isCrash)
    {
        // The same host or client split; the explosion is always created on the server.
        if (isServer)
        {
            StartCoroutine(SpawnParticles(pos, isHit, isCrash));
            return;
        }
        CmdSpawnParticles(pos, isHit, isCrash);
    }

    //Spawns an explosion on the network and removes it after a few seconds
    private IEnumerator SpawnParticles(Vector3 pos, bool isHit, bool isCrash)
    {
        // Spawned for all clients and destroyed on the server after 4 seconds.
        GameObject particles = Instantiate(particleObject);
        particles.transform.position = pos;
        ExplosionController explosion = particles.GetComponent<ExplosionController>();
        explosion.isHit = isHit;
        explosion.isGround = isCrash;
        NetworkServer.Spawn(particles);
        yield return new WaitForSeconds(4f);
        NetworkServer.Destroy(particles);
    }

    [Command]
    private void CmdSpawnParticles(Vector3 pos, bool isHit, bool isCrash)
    {
        StartCoroutine(SpawnParticles(pos, isHit, isCrash));
    }

    [Command]
    private void CmdSetUsername(string user)
    {
        username = user;
    }

    public void StopGame()
    {
        // network is only set in Start for the local player, so this guard avoids a null
        // reference.
        if (isLocalPlayer)
        {
            Debug.Log("Stop Clicked");
            network.StopGamePlay();
        }
    }

    //Settings panel
    public void SensitivityChanged()
    {
        // Saved under "sens", the key Start reads back.
        sensitivity = sensSlider.value;
        PlayerPrefs.SetFloat("sens", sensitivity);
        PlayerPrefs.Save();
    }

    public void LinearityChanged()
    {
        // Takes effect at once, because Update reads linearity every frame.
        linearity = linSlider.value;
        PlayerPrefs.SetFloat("lin", linearity);
        PlayerPrefs.Save();
    }

    public void SettingsPressed()
    {
        if (isLocalPlayer)
        {
            // Toggles the panel; the close button below always hides it.
            showingSettings = !showingSettings;
            settingsPanel.SetActive(showingSettings);
        }
    }

    public void CloseSettingsPressed()
    {
        if (isLocalPlayer)
        {
            showingSettings = false;
            settingsPanel.SetActive(showingSettings);
        }
    }

    public void SendVelocity(Vector3 velToSend)
    {
        // Sends on message id 1002 through the room controller's client, to the handler registered
        // in Start. network is only set for the local player.
        VelocityMessage velMsg = new VelocityMessage();
        velMsg.velocity = velToSend;
        network.client.Send(1002, velMsg);
    }

    private void OnServerReceiveVelocity(NetworkMessage velMsg)
    {
        // Writes into velocities of the instance whose Start registered this handler.
        VelocityMessage msg = velMsg.ReadMessage<VelocityMessage>();
        velocities = msg.velocity;
    }

    [Command]
    private void CmdUpdateVelocities(Vector3 vel)
    {
        velocities = vel;
    }

    public void SetCursorHitTime(int time, NetworkInstanceId _netID)
    {
        // On the host, it checks the LocalPlayer plane first and then every NonLocalPlayer for the
        // matching netId, and sets that plane's synced cursorHitTime. On the host these tags cover
        // all planes. A client runs the same search through CmdSetCursorHitTime, and nothing
        // changes if no plane matches.
        if (isServer)
        {
            GameObject localPlayer = GameObject.FindGameObjectWithTag("LocalPlayer");
            PlaneController localCont = null;
            if (localPlayer != null)
            {
                localCont = localPlayer.GetComponent<PlaneController>();
            }
            if (localPlayer != null && localCont.netId == _netID)
            {
                localCont.cursorHitTime = time;
                return;
            }
            foreach (GameObject player in GameObject.FindGameObjectsWithTag("NonLocalPlayer"))
            {
                PlaneController playerCont = player.GetComponent<PlaneController>();
                if (playerCont != null && playerCont.netId == _netID)
                {
                    playerCont.cursorHitTime = time;
                    return;
                }
            }
            return;
        }
        CmdSetCursorHitTime(time, _netID);
    }

    [Command]
    private void CmdSetCursorHitTime(int _time, NetworkInstanceId _netID)
    {
        // Server-side repeat of the host branch of SetCursorHitTime.
        GameObject localPlayer = GameObject.FindGameObjectWithTag("LocalPlayer");
        PlaneController localCont = null;
        if (localPlayer != null)
        {
            localCont = localPlayer.GetComponent<PlaneController>();
        }
        if (localPlayer != null && localCont.netId == _netID)
        {
            localCont.cursorHitTime = _time;
            return;
        }
        foreach (GameObject player in GameObject.FindGameObjectsWithTag("NonLocalPlayer"))
        {
            PlaneController playerCont = player.GetComponent<PlaneController>();
            if (playerCont != null && playerCont.netId == _netID)
            {
                playerCont.cursorHitTime = _time;
                return;
            }
        }
    }
}
