using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

// One short test a job (../shared/jobs.md), through the start's scene and frame loop
public class JobTests
{
    [Fact]
    public void Username_IsShownStoredAndRemembered()
    {
        string prefs = Path.GetTempFileName();
        Scene scene = Play.New(prefs).Lines("wait 0.02");
        Assert.Equal("Player", scene.network.usernameInput.text);
        scene.Run("type Username Ann");
        Assert.Equal("Ann", Play.New(prefs).Lines("wait 0.02").network.usernameInput.text);
    }

    [Fact]
    public void Host_SpawnsTheLocalPlaneAndTargets()
    {
        Scene scene = Play.New().Lines("type Username Ann", "H", "wait 0.1");
        PlaneController plane = scene.Local;
        Assert.Equal("LocalPlayer", plane.gameObject.tag);
        Assert.Equal("Ann", plane.username);
        Assert.False(scene.network.mainScreen.gameObject.activeSelf);
        Assert.True(scene.network.serverStopButton.activeSelf);
        Assert.Single(Play.All<NetworkTargetController>());
    }

    [Fact]
    public void Join_ConnectsToTheServerHere()
    {
        Scene scene = Play.New().Lines("S", "C", "wait 0.1");
        Assert.True(scene.Local.isLocalPlayer);
        Assert.False(scene.Local.isServer);
        Assert.False(scene.network.mainScreen.gameObject.activeSelf);
    }

    [Fact]
    public void ServerOnly_SpawnsTargetsWithoutAPlaneUntilStopped()
    {
        Scene scene = Play.New().Lines("S", "wait 10.1");
        Assert.Null(scene.Local);
        Assert.Equal(2, Play.All<NetworkTargetController>().Length);
        scene.Run("click StopServer");
        Assert.Empty(Play.All<NetworkTargetController>());
        Assert.False(NetworkServer.active);
    }

    [Fact]
    public void Stop_RemovesEverythingAndAGameCanBeHostedAgain()
    {
        Scene scene = Play.Host().Lines("Space 2", "X");
        Assert.True(scene.network.mainScreen.gameObject.activeSelf);
        Assert.Empty(Play.All<PlaneController>());
        Assert.Empty(Play.All<BulletController>());
        Assert.Empty(Play.All<NetworkTargetController>());
        scene.Lines("H", "wait 0.1");
        Assert.NotNull(scene.Local);
        Assert.Single(Play.All<NetworkTargetController>());

        // a client disconnects and leaves the server running
        scene = Play.New().Lines("S", "C", "wait 0.1", "X");
        Assert.Null(scene.Local);
        Assert.True(NetworkServer.active);
        Assert.Single(Play.All<NetworkTargetController>());
    }

    [Fact]
    public void Close_QuitsTheProgram()
    {
        Assert.True(Play.New().Lines("click Close").quit);
    }

    [Fact]
    public void Fly_ThrottleFlapsAndControlsMoveThePlane()
    {
        Scene scene = Play.Host();
        PlaneController plane = scene.Local;
        Vector3 start = plane.transform.position;
        float noseBefore = plane.transform.right.y;
        scene.Lines("UpArrow", "S 50");
        Assert.Equal("60", plane.throttleText.text);
        Assert.Equal(1.1f, plane.propNoise.pitch, 4);
        Assert.Same(plane.elUp, plane.eL.mesh);
        Assert.True(plane.transform.right.y > noseBefore + 0.05f, "the nose comes up");
        scene.Run("RightBracket");
        Assert.Equal(17f, plane.stallSpeed);
        Assert.Equal(plane.initXDrag * 1.1f, plane.xDrag, 6);
        Assert.True((plane.transform.position - start).magnitude > 10f);
        Assert.Equal(Mathf.RoundToInt(plane.transform.position.y) + "", plane.altitudeText.text);
        scene.Run("A");
        Assert.Same(plane.wLeft, plane.wing.mesh);
        Assert.Same(plane.rNeutral, plane.rudder.mesh);
    }

    [Fact]
    public void WorldBounds_OffTheTerrainThePlaneIsPulledBack()
    {
        Scene scene = Play.Host();
        PlaneController plane = scene.Local;
        Assert.True(plane.overWorld);
        plane.transform.position = new Vector3(3000f, 300f, 0f);
        scene.Run("wait 0.04");
        Assert.False(plane.overWorld);
        float speedX = plane.rb.velocity.x;
        scene.Run("wait 0.02");
        Assert.True(plane.rb.velocity.x < speedX - 30f);

        plane.transform.position = new Vector3(100f, 1f, 100f);
        scene.Run("wait 0.02");
        Assert.True(plane.cameraController.transform.position.y >= 5f);
    }

    [Fact]
    public void ChaseCamera_FollowsOrbitsResetsAndFlips()
    {
        Scene scene = Play.Host();
        PlaneController plane = scene.Local;
        Vector3 Offset() => plane.transform.InverseTransformPoint(plane.cameraController.transform.position);
        Vector3 behind = Offset();
        Assert.True(behind.x < -15f && behind.y > 0f);
        scene.Run("Mouse1 D 50");
        Assert.True((Offset() - behind).magnitude > 0.5f);
        scene.Run("C");
        Assert.True((Offset() - behind).magnitude < 0.01f);
        scene.Run("F");
        Assert.True(Offset().x > 15f);
    }

    [Fact]
    public void Fire_BulletsAndFlashesEveryFrameFireBrakeSteps()
    {
        Scene scene = Play.Host().Lines("Space 7");
        PlaneController plane = scene.Local;
        BulletController[] bullets = Play.All<BulletController>();
        Assert.Equal(8, bullets.Length);
        Assert.Equal(8, Play.All<MuzzleFlashController>().Length);
        Assert.Equal(2, Play.All<MuzzleFlashController>().Count(f => f.GetComponent<AudioSource>().isPlaying));
        Vector3 relative = bullets[0].GetComponent<Rigidbody>().velocity - plane.rb.velocity;
        Assert.InRange(relative.magnitude, 990f, 1010f);
        scene.Run("wait 0.4");
        Assert.Empty(Play.All<MuzzleFlashController>());

        // a click on the HUD is not a shot; the left button is
        scene.Run("click Settings");
        Assert.Equal(8, Play.All<BulletController>().Length);
        scene.Run("Mouse0 2");
        Assert.Equal(12, Play.All<BulletController>().Length);
        scene.Run("wait 10");
        Assert.Empty(Play.All<BulletController>());
    }

    [Fact]
    public void ShootATarget_ScoresTenAndShowsTheHitCursor()
    {
        Scene scene = Play.Host();
        PlaneController plane = scene.Local;
        NetworkTargetController target = Play.All<NetworkTargetController>().Single();
        // only the upper gun's line passes through the target
        target.transform.position = plane.transform.position + plane.transform.right * 150f + plane.transform.up * 5.5f;
        target.transform.rotation = plane.transform.rotation;
        target.rb.velocity = plane.rb.velocity;
        scene.Run("Space 2");
        for (int i = 0; i < 20 && target != null; i++) scene.Run("wait 0.02");
        Assert.True(target == null);
        Assert.Equal("10", plane.scoreText.text);
        Assert.True(plane.cursorHit.gameObject.activeSelf);
        Assert.Single(Play.All<ExplosionController>());
    }

    [Fact]
    public void ShootAPlayer_ScoresFiveAHit()
    {
        Scene scene = Play.Host();
        PlaneController plane = scene.Local;
        scene.Lines("join Bob " + Play.At(plane.transform.position + plane.transform.right * 100f), "Space 2", "wait 0.2");
        Assert.Equal("20", plane.scoreText.text);   // four bullets
        Assert.Equal(4, Play.All<ExplosionController>().Length);
    }

    [Fact]
    public void Targets_SpawnFlySyncAndGo()
    {
        Scene scene = Play.New().Lines("S", "wait 0.1");
        NetworkTargetController target = Play.All<NetworkTargetController>().Single();
        Vector3 start = target.transform.position;
        Assert.Equal(1000f, start.y, 2);
        Assert.InRange(start.x, 0f, 1000f);
        scene.Run("wait 1");
        Assert.True(Vector3.Dot(target.transform.position - start, target.transform.right) > 5f);
        Assert.NotEqual(0f, target.rb.angularVelocity.y);
        Assert.Equal(target.rb.velocity, target.velocities);
        scene.Run("wait 9");
        Assert.Equal(2, Play.All<NetworkTargetController>().Length);
        // one that has met something keeps flying
        NetworkTargetController bumped = Play.All<NetworkTargetController>().Single(t => t != target);
        Play.Obstacle(bumped.transform.position);
        scene.Run("wait 110");
        Assert.True(target == null);
        scene.Run("wait 11");
        Assert.True(bumped != null);
    }

    [Fact]
    public void Damage_WeakensThePartUntilItBreaksOff()
    {
        Scene scene = Play.Host();
        PlaneController plane = scene.Local;
        PlaneCollisionController elevator = plane.eL.GetComponent<PlaneCollisionController>();
        GameObject flak = Play.Obstacle(Vector3.zero, 12, true);
        void Hit()
        {
            flak.transform.position = elevator.transform.position - plane.transform.up * 1.2f;
            scene.Lines("wait 0.02");
            flak.transform.position = new Vector3(0f, -1000f, 0f);
            scene.Lines("wait 0.02");
        }
        Hit();
        Assert.Equal(0.1f, elevator.cut, 4);
        Assert.Equal(0.1f, elevator.GetComponent<Renderer>().material.GetFloat("_Cutoff"), 4);
        Assert.Equal(0.08f, elevator.thisColor.color.a, 4);
        Assert.Equal(plane.initPitch * 0.9f, plane.pitchMult, 4);
        Assert.Equal(plane.initThrottle, plane.throttleMultiplier);
        for (int i = 0; i < 9; i++) Hit();
        Hit();   // what has broken off breaks no more
        Assert.False(elevator.isAttached);
        Assert.True(plane.elGone);
        Assert.Equal(0f, plane.pitchMult);
        Assert.Equal("Elevator", Play.All<NetworkPartController>().Single().name);
        Assert.True(plane.isAlive);
    }

    [Fact]
    public void Crash_BreaksEverythingAndStopsThePlane()
    {
        Scene scene = Play.Host();
        PlaneController plane = scene.Local;
        plane.transform.position = new Vector3(100f, 1f, 100f);
        scene.Run("wait 0.04");
        Assert.False(plane.isAlive);
        Assert.True(plane.rb.isKinematic);
        Assert.Equal(0f, plane.throttleMultiplier);
        Assert.False(plane.propNoise.isPlaying);
        Assert.True(plane.planeObjects.All(p => !p.GetComponent<PlaneCollisionController>().isAttached));
        Assert.Equal(5, Play.All<NetworkPartController>().Length);
        Assert.True(Play.All<ExplosionController>().Single().isGround);
        Assert.Equal("Body", plane.cameraController.plane.name);
        Assert.NotSame(plane.gameObject, plane.cameraController.plane);
        Assert.True(plane.respawnButton.interactable);
    }

    [Fact]
    public void Respawn_AfterACrashCostsFifteen()
    {
        Scene scene = Play.Host();
        PlaneController plane = scene.Local;
        plane.transform.position = new Vector3(100f, 1f, 100f);
        scene.Lines("wait 0.04", "R");
        Assert.True(plane.isAlive);
        Assert.Equal(-15, plane.scoreLocal);
        Assert.False(plane.rb.isKinematic);
        Assert.InRange(plane.transform.position.y, 150f, 300f);
        Assert.True(plane.planeObjects.All(p => p.GetComponent<PlaneCollisionController>().isAttached));
        Assert.Same(plane.gameObject, plane.cameraController.plane);
        Assert.False(plane.respawnButton.interactable);
    }

    [Fact]
    public void PlayerState_ReachesOtherPlayersViews()
    {
        Scene scene = Play.Host().Lines("join Bob 0 500 0");
        PlaneController bob = Play.All<PlaneController>().Single(p => !p.isLocalPlayer);
        ServerController server = bob.GetComponent<ServerController>();
        server.UpdatePlayerSettings(new ServerController.PlayerStatList { playerID = server.netId, isAlive = false, eA = false, eC = 1f, rA = true, rC = 0.3f, bA = true, wA = true, pA = true, score = 25 });
        Assert.Equal(25, bob.scoreLocal);
        Assert.False(bob.isAlive);
        Assert.False(bob.eL.gameObject.activeSelf);
        Assert.True(bob.rudder.gameObject.activeSelf);
        Assert.Equal(0.3f, bob.rudder.GetComponent<Renderer>().material.GetFloat("_Cutoff"));
    }

    [Fact]
    public void Markers_ShowPlayersInViewAndGoWithThem()
    {
        Scene scene = Play.Host();
        PlaneController plane = scene.Local;
        scene.Lines("join Bob " + Play.At(plane.transform.position + plane.transform.right * 200f), "wait 0.04");
        Assert.Contains("markers=2 tags=1", scene.Status());
        Assert.Equal("Bob", plane.parentPanel.GetComponentsInChildren<UnityEngine.UI.Text>().Single().text);
        PlaneController bob = Play.All<PlaneController>().Single(p => !p.isLocalPlayer);
        bob.isAlive = false;
        scene.Run("wait 0.04");
        Assert.Contains("markers=0 tags=0", scene.Status());
        NetworkServer.Destroy(bob.gameObject);
        scene.Run("wait 0.04");
        Assert.Single(plane.parentPanel.GetComponentsInChildren<Transform>());

        NetworkTargetController target = Play.All<NetworkTargetController>().Single();
        target.transform.position = plane.transform.position + plane.transform.right * 300f;
        scene.Run("wait 0.04");
        Assert.Contains("markers=2 tags=0", scene.Status());
        Assert.Contains(plane.parentPanel.GetComponentsInChildren<UnityEngine.UI.Image>(), i => i.sprite == plane.targetMarkerImg);
    }

    [Fact]
    public void Settings_PanelSlidersAndSavedValues()
    {
        string prefs = Path.GetTempFileName();
        Scene scene = Play.New(prefs).Lines("H", "wait 0.1", "click Settings", "slide Sensitivity 0.9", "slide Linearity 0.25");
        Assert.True(scene.Local.settingsPanel.activeSelf);
        Assert.Equal(0.9f, scene.Local.sensitivity);
        scene.Run("click CloseSettings");
        Assert.False(scene.Local.settingsPanel.activeSelf);

        PlaneController next = Play.New(prefs).Lines("H", "wait 0.1").Local;
        Assert.Equal(0.9f, next.sensitivity);
        Assert.Equal(0.25f, next.linSlider.value);
    }

    [Fact]
    public void NetworkSync_UsernameAndVelocityReachTheServer()
    {
        Scene scene = Play.New().Lines("type Username Cat", "S", "C", "wait 0.1");
        PlaneController plane = scene.Local;
        Assert.Equal("Cat", plane.username);
        plane.SendVelocity(new Vector3(1f, 2f, 3f));
        Assert.Equal(new Vector3(1f, 2f, 3f), plane.velocities);
    }

    [Fact]
    public void Debris_CarriesThePartAndSparesItsOwnPlaneAtFirst()
    {
        Scene scene = Play.Host();
        PlaneController plane = scene.Local;
        var log = Play.Log();
        Play.Obstacle(plane.transform.TransformPoint(new Vector3(0f, 0f, 3.2f)));
        scene.Run("wait 0.04");
        NetworkPartController wing = Play.All<NetworkPartController>().Single();
        Assert.Equal("Wing", wing.name);
        Assert.Equal(plane.netId, wing.parentNetID);
        Assert.Equal(1f, wing.GetComponent<Renderer>().material.GetFloat("_Cutoff"));
        Assert.Contains("Hit own object", log.ToString());
        Assert.True(plane.isAlive);
        Assert.True(plane.wingGone);
        scene.Run("wait 101");
        Assert.True(wing == null);
    }

    [Fact]
    public void Explosions_PlayTheirClipAndGo()
    {
        Scene scene = Play.Host();
        PlaneController plane = scene.Local;
        plane.SpawnParticlesFunc(Vector3.zero, true, false);
        plane.SpawnParticlesFunc(Vector3.zero, false, true);
        plane.SpawnParticlesFunc(Vector3.zero, false, false);
        scene.Run("wait 0.02");
        Assert.Equal(new[] { "hit", "explosion", "ground" }, Play.All<ExplosionController>().Select(e => e.GetComponent<AudioSource>().clip.name));
        Assert.True(Play.All<ExplosionController>().All(e => e.GetComponent<AudioSource>().isPlaying));
        scene.Run("wait 4");
        Assert.Empty(Play.All<ExplosionController>());
    }
}
