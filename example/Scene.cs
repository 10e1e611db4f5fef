// The scene and prefabs that Unity would load, built from the project's classes, with the values
// the inspector held; clips, meshes and sprites are named blank placeholders.
using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Holds the room controller that Build wires up and a quit flag. Run turns each command line into
/// simulated frames, with keys held, and Status reads the scene back as one line.
/// </summary>
public class Scene
{
    public NetworkRoomController network;
    /// <summary>
    /// Set by the Application.quitting handler that Build adds. Once it is true, Frames stops
    /// stepping and Program's loop stops reading.
    /// </summary>
    public bool quit;

    public static Scene Build()
    {
        // Reset comes before any GameObject is constructed, because each new GameObject registers
        // itself with the engine as it is created.
        Engine.Reset();
        var scene = new Scene();
        Application.quitting += () => scene.quit = true;

        // The plane is built once as a template. AddPlayer instantiates it for each player, and
        // Clone copies the serialised fields set below, remapping references inside this hierarchy
        // to point at the copy.
        GameObject plane = Prefab("Plane");
        PlaneController pc = plane.AddComponent<PlaneController>();
        plane.AddComponent<ServerController>();
        plane.AddComponent<AudioSource>();
        pc.rb = plane.AddComponent<Rigidbody>();
        pc.rb.mass = 1.5f;
        pc.rb.angularDrag = 1f;
        pc.bulletForce = new Vector3(1000f, 0f, 0f);
        pc.overallMult = 40f;

        // The propellor sits at +3 on x and the elevator at -4, so the nose points along +x. This
        // camera therefore rides 20 m behind the plane and 4 m above it.
        GameObject camera = Child("Main Camera", plane, new Vector3(-20f, 4f, 0f));
        camera.AddComponent<Camera>();
        camera.AddComponent<AudioListener>();
        // The camera and the plane controller reference each other. Both lie in the plane's
        // hierarchy, so each player copy gets its own linked pair.
        pc.cameraController = camera.AddComponent<CameraController>();
        pc.cameraController.plane = plane;
        pc.cameraController.planeController = pc;

        // PlaneController keeps the MeshFilter of each part. The propellor keeps only its
        // transform instead.
        pc.body = Part("Body", plane, pc, Vector3.zero, 1.5f);
        pc.eL = Part("Elevator", plane, pc, new Vector3(-4f, 0f, 0f), 1f);
        pc.propellorTR = Part("Propellor", plane, pc, new Vector3(3f, 0f, 0f), 1f).transform;
        pc.rudder = Part("Rudder", plane, pc, new Vector3(-4f, 2f, 0f), 1f);
        pc.wing = Part("Wing", plane, pc, Vector3.zero, 3f);
        pc.elUp = new Mesh { name = "elUp" };
        pc.elDown = new Mesh { name = "elDown" };
        pc.elNeutral = new Mesh { name = "elNeutral" };
        pc.wLeft = new Mesh { name = "wLeft" };
        pc.wRight = new Mesh { name = "wRight" };
        pc.wNeutral = new Mesh { name = "wNeutral" };
        pc.rLeft = new Mesh { name = "rLeft" };
        pc.rRight = new Mesh { name = "rRight" };
        pc.rNeutral = new Mesh { name = "rNeutral" };

        // The canvas is a child of the plane, so every player copy carries its own HUD. Status
        // reads the HUD of the local copy.
        GameObject canvas = Child("Canvas", plane, Vector3.zero);
        canvas.AddComponent<Canvas>();
        pc.speedText = UI<Text>("Speed", canvas);
        pc.altitudeText = UI<Text>("Altitude", canvas);
        pc.throttleText = UI<Text>("Throttle", canvas);
        pc.scoreText = UI<Text>("Score", canvas);
        // The cast needs the added Image to have swapped the plain Transform for a RectTransform,
        // which AddComponent does for rect components.
        pc.cursor = (RectTransform)UI<Image>("Cursor", canvas).transform;
        pc.cursorHit = (RectTransform)UI<Image>("CursorHit", canvas).transform;
        RectTransform panel = (RectTransform)UI<Image>("Markers", canvas).transform;
        // The panel is 1600 by 900 at a scale of 0.005, which gives 8 by 4.5 units. Status counts
        // its active children.
        panel.sizeDelta = new Vector2(1600f, 900f);
        panel.localScale = new Vector3(0.005f, 0.005f, 0.005f);
        pc.parentPanel = panel.gameObject;
        pc.respawnButton = Button("Respawn", canvas, pc.Respawn);
        Button("Settings", canvas, pc.SettingsPressed);
        Button("Stop", canvas, pc.StopGame);
        pc.settingsPanel = UI<Image>("SettingsPanel", canvas).gameObject;
        // The settings panel starts inactive. Its close button and both sliders are its children.
        pc.settingsPanel.SetActive(false);
        Button("CloseSettings", pc.settingsPanel, pc.CloseSettingsPressed);
        pc.sensSlider = UI<Slider>("Sensitivity", pc.settingsPanel);
        pc.sensSlider.onValueChanged.AddListener(pc.SensitivityChanged);
        pc.linSlider = UI<Slider>("Linearity", pc.settingsPanel);
        pc.linSlider.onValueChanged.AddListener(pc.LinearityChanged);
        pc.markerImg = new Sprite { name = "marker" };
        pc.shootMarkerImg = new Sprite { name = "shootMarker" };
        pc.targetMarkerImg = new Sprite { name = "targetMarker" };
        pc.targetShootMarkerImg = new Sprite { name = "targetShootMarker" };
        pc.nameTagPrefab = Prefab("NameTag");
        pc.nameTagPrefab.AddComponent<Text>();

        // Each debris prefab goes on layer 10 with a 1 m collider, and waitForCollisions is set to
        // 1.
        pc.netBody = Debris("Body");
        pc.netEl = Debris("Elevator");
        pc.netProp = Debris("Propellor");
        pc.netRudder = Debris("Rudder");
        pc.netWing = Debris("Wing");
        pc.netBullet = Prefab("Bullet", 9);
        pc.netBullet.AddComponent<Rigidbody>().mass = 0.01f;
        pc.netBullet.AddComponent<SphereCollider>().radius = 0.2f;
        pc.netBullet.AddComponent<BulletController>();
        pc.muzzleFlash = Prefab("MuzzleFlash");
        pc.muzzleFlash.AddComponent<AudioSource>();
        pc.muzzleFlash.AddComponent<MuzzleFlashController>();
        pc.particleObject = Prefab("Explosion");
        pc.particleObject.AddComponent<AudioSource>();
        ExplosionController explosion = pc.particleObject.AddComponent<ExplosionController>();
        explosion.explosionSound = new AudioClip { name = "explosion" };
        explosion.hitSound = new AudioClip { name = "hit" };
        explosion.groundSound = new AudioClip { name = "ground" };

        // Status tells targets from remote players by layer. Both carry the NonLocalPlayer tag,
        // but only targets are on layer 11, and only players have a PlaneController.
        GameObject target = Prefab("Target", 11);
        target.tag = "NonLocalPlayer";
        Rigidbody targetBody = target.AddComponent<Rigidbody>();
        targetBody.useGravity = false;
        targetBody.mass = 10f;
        targetBody.drag = 1f;
        target.AddComponent<SphereCollider>().radius = 5f;
        target.AddComponent<NetworkTargetController>();

        GameObject game = Prefab("Game");
        // The Game object is listed in sceneObjects, so each StartServer spawns a fresh copy of
        // it. Its targetObject lies outside its own hierarchy, so Remap leaves that reference
        // pointing at the target prefab itself.
        game.AddComponent<GameNetworkController>().targetObject = target;

        // A tile of 1000 m is named by its corner, the one at the origin just Terrain
        for (int x = -4000; x <= 0; x += 1000)
            for (int z = -3000; z <= 1000; z += 1000)
            {
                // Corners run x from -4000 to 0 and z from -3000 to 1000, giving 25 tiles. For
                // example, x=-1000, z=1000 is named "Terrain_(-1000.0, 0.0, 1000.0)", following
                // Vector3.ToString.
                Vector3 corner = new Vector3(x, 0, z);
                var tile = new GameObject(x == 0 && z == 0 ? "Terrain" : string.Format("Terrain_{0}", corner));
                tile.transform.position = corner;
                tile.AddComponent<Terrain>();
            }

        new GameObject("EventSystem").AddComponent<EventSystem>();
        var net = new GameObject("Network");
        // The controller is kept on the scene because the join command and Status both use it.
        NetworkRoomController room = scene.network = net.AddComponent<NetworkRoomController>();
        room.playerPrefab = plane;
        room.sceneObjects.Add(game);
        var menu = new GameObject("Menu");
        room.mainScreen = menu.AddComponent<Canvas>();
        // The defaults, port 7777 and localhost, match NetworkManager's own networkPort and
        // networkAddress.
        room.usernameInput = Field("Username", menu, room, "");
        // Only the username field listens for value changes. Field gives every field its select
        // and deselect listeners.
        room.usernameInput.onValueChanged.AddListener(room.UsernameChanged);
        room.portInput = Field("Port", menu, room, "7777");
        room.ipInput = Field("Ip", menu, room, "localhost");
        Button("Host", menu, room.HostPressed);
        Button("Client", menu, room.ClientPressed);
        Button("Server", menu, room.ServerOnlyPressed);
        Button("Close", menu, room.OnClosedClicked);
        // A null parent leaves this button at the root of the scene. It starts inactive.
        room.serverStopButton = Button("StopServer", null, room.StopServerOnly).gameObject;
        room.serverStopButton.SetActive(false);
        return scene;
    }

    static GameObject Prefab(string name, int layer = 0) => Engine.Prefab(new GameObject(name) { layer = layer });

    static GameObject Child(string name, GameObject parent, Vector3 localPosition)
    {
        var go = new GameObject(name);
        // The object is parented first and given its local position second. SetParent keeps the
        // world pose, so setting the position before parenting would have it rewritten.
        go.transform.SetParent(parent.transform);
        go.transform.localPosition = localPosition;
        return go;
    }

    static T UI<T>(string name, GameObject parent) where T : Component, new()
    {
        var go = new GameObject(name);
        T c = go.AddComponent<T>();
        // The component is added before parenting. The parent may be null, which leaves a root
        // object.
        go.transform.SetParent(parent?.transform);
        return c;
    }

    static Button Button(string name, GameObject parent, UnityAction onClick)
    {
        Button button = UI<Button>(name, parent);
        button.onClick.AddListener(onClick);
        return button;
    }

    static TMP_InputField Field(string name, GameObject parent, NetworkRoomController room, string text)
    {
        TMP_InputField field = UI<TMP_InputField>(name, parent);
        field.text = text;
        field.onSelect.AddListener(room.StartTyping);
        field.onDeselect.AddListener(room.StopTyping);
        return field;
    }

    static MeshFilter Part(string name, GameObject plane, PlaneController pc, Vector3 localPosition, float radius)
    {
        GameObject part = Child(name, plane, localPosition);
        // Plane parts go on layer 8, apart from debris (10), bullets (9) and targets (11).
        part.layer = 8;
        part.AddComponent<SphereCollider>().radius = radius;
        part.AddComponent<Renderer>();
        PlaneCollisionController collision = part.AddComponent<PlaneCollisionController>();
        collision.thisColor = part.AddComponent<SpriteRenderer>();
        collision.cam = pc.cameraController;
        return part.AddComponent<MeshFilter>();
    }

    static GameObject Debris(string name)
    {
        GameObject part = Prefab(name, 10);
        part.AddComponent<Rigidbody>();
        part.AddComponent<SphereCollider>().radius = 1f;
        part.AddComponent<Renderer>();
        part.AddComponent<NetworkPartController>().waitForCollisions = 1f;
        return part;
    }

    /// <summary>
    /// Returns the first live object tagged LocalPlayer, or null when no object carries that tag.
    /// </summary>
    public PlaneController Local => GameObject.FindGameObjectWithTag("LocalPlayer")?.GetComponent<PlaneController>();

    // One input line: KEY... [N], wait S, click NAME, type NAME TEXT, slide NAME VALUE, join NAME X Y Z
    public void Run(string line)
    {
        // Empty entries are dropped, so repeated spaces are harmless. w[1] is looked up as an
        // object name even for key commands, where nothing may match.
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        GameObject named = w.Length > 1 ? GameObject.Find(w[1]) : null;
        switch (w[0])
        {
            case "wait":
                // The frame count is seconds divided by the fixed step, rounded. With a 0.02 s
                // step, "wait 1.5" runs 75 frames.
                Frames((int)Math.Round(Number(w[1]) / Time.fixedDeltaTime));
                break;
            case "click":
                Button button = named?.GetComponent<Button>();
                // The pointer is marked over the UI only for this one frame of Mouse0. The frame
                // runs even when no interactable button was found.
                EventSystem.current.pointerOverUI = true;
                if (button != null && button.interactable) button.onClick.Invoke();
                Frames(1, KeyCode.Mouse0);
                EventSystem.current.pointerOverUI = false;
                break;
            case "type":
                // Events fire in focus order: select with the old text, change the text, run one
                // frame, then deselect. A name that finds nothing throws here.
                TMP_InputField field = named.GetComponent<TMP_InputField>();
                string text = string.Join(" ", w.Skip(2));
                field.onSelect.Invoke(field.text);
                field.text = text;
                field.onValueChanged.Invoke(text);
                Frames(1);
                field.onDeselect.Invoke(text);
                break;
            case "slide":
                named.GetComponent<Slider>().value = Number(w[2]);
                Frames(1);
                break;
            case "join":
                // AddRemotePlayer gives null when no server is active. In that case only the frame
                // runs.
                GameObject player = network.AddRemotePlayer(new Vector3(Number(w[2]), Number(w[3]), Number(w[4])));
                if (player != null) player.GetComponent<PlaneController>().username = w[1];
                Frames(1);
                break;
            default:
                // A numeric last word is a frame count. "W 30" holds W for 30 frames, a bare "W"
                // holds it for 1, and "30" alone runs 30 frames with no keys held. An unknown key
                // name makes Enum.Parse throw.
                bool counted = int.TryParse(w[w.Length - 1], out int n);
                KeyCode[] keys = w.Take(counted ? w.Length - 1 : w.Length).Select(k => Enum.Parse<KeyCode>(k)).ToArray();
                Frames(counted ? n : 1, keys);
                break;
        }
    }

    public void Frames(int n, params KeyCode[] keys)
    {
        for (int i = 0; i < n && !quit; i++)
        {
            // Input is told which frame is the first and which is the last of the hold. With n=1
            // both flags are true; with n=0 no frame runs.
            Input.Set(keys, i == 0, i == n - 1);
            Engine.Frame();
        }
    }

    /// <summary>
    /// The invariant culture makes "0.5" parse the same under any locale.
    /// </summary>
    static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    public string Status()
    {
        var others = GameObject.FindGameObjectsWithTag("NonLocalPlayer");
        string status = string.Format(CultureInfo.InvariantCulture, "t={0:F2} menu={1} targets={2} players={3} bullets={4} flashes={5}", Time.time,
            network.mainScreen.gameObject.activeInHierarchy ? "shown" : "hidden",
            others.Count(o => o.layer == 11), others.Count(o => o.GetComponent<PlaneController>() != null),
            UnityEngine.Object.FindObjectsOfType<BulletController>().Length, UnityEngine.Object.FindObjectsOfType<MuzzleFlashController>().Length);
        PlaneController pc = Local;
        // Before a local player exists, only the shared part of the line is reported.
        if (pc == null) return status + " plane=none";
        // The active children of the marker panel are split into markers, which hold an Image, and
        // name tags, which hold a Text.
        var shown = pc.parentPanel.transform.Cast<Transform>().Where(t => t.gameObject.activeSelf).ToList();
        return status + string.Format(" plane={0} speed={1} alt={2} throttle={3} score={4} alive={5} hit={6} markers={7} tags={8} settings={9} respawn={10}",
            pc.transform.position, pc.speedText.text, pc.altitudeText.text, pc.throttleText.text, pc.scoreText.text, pc.isAlive,
            pc.cursorHit.gameObject.activeSelf ? "on" : "off", shown.Count(t => t.GetComponent<Image>() != null),
            shown.Count(t => t.GetComponent<Text>() != null), pc.showingSettings ? "open" : "closed",
            pc.respawnButton.interactable ? "usable" : "locked");
    }
}
