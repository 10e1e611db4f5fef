using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

// The rules, branches and error paths that the jobs rest on
public class RuleTests
{
    [Fact]
    public void ThrottleAndFlaps_StayWithinTheirBounds()
    {
        Scene scene = Play.Host();
        PlaneController plane = scene.Local;
        for (int i = 0; i < 6; i++) scene.Run("UpArrow");
        Assert.Equal("100", plane.throttleText.text);
        for (int i = 0; i < 11; i++) scene.Run("DownArrow");
        Assert.Equal("0", plane.throttleText.text);
        for (int i = 0; i < 4; i++) scene.Run("RightBracket");
        Assert.Equal(3, plane.flapsVal);
        Assert.Equal(11f, plane.stallSpeed);
        for (int i = 0; i < 4; i++) scene.Run("LeftBracket");
        Assert.Equal(0, plane.flapsVal);
        Assert.Equal(plane.initXDrag, plane.xDrag);
    }

    [Fact]
    public void HudColours_WarnOfHeightAndSpeed()
    {
        Scene scene = Play.Host();
        PlaneController plane = scene.Local;
        plane.transform.position = new Vector3(100f, 1100f, 100f);
        scene.Run("wait 0.02");
        Assert.Equal(Color.yellow, plane.altitudeText.color);
        Assert.Equal(Color.white, plane.speedText.color);   // 30 m/s is clear of the stall
        plane.transform.position = new Vector3(100f, 1200f, 100f);
        plane.rb.velocity = Vector3.zero;
        scene.Run("wait 0.04");
        Assert.Equal(Color.red, plane.altitudeText.color);
        Assert.Equal(Color.red, plane.speedText.color);
    }

    [Fact]
    public void Typing_SuppressesTheShortcuts()
    {
        Scene scene = Play.New();
        scene.network.portInput.onSelect.Invoke("7777");
        scene.Lines("H", "C", "S");
        Assert.False(NetworkServer.active);
        Assert.Null(scene.network.client);
        scene.network.portInput.onDeselect.Invoke("7777");
        scene.Lines("H", "wait 0.1");
        Assert.NotNull(scene.Local);
    }

    [Fact]
    public void Client_WithNoServerTimesOutAfterFiveSeconds()
    {
        var log = Play.Log();
        Scene scene = Play.New().Lines("C", "wait 4.9");
        Assert.DoesNotContain("Connection timeout", log.ToString());
        scene.Run("wait 0.2");
        Assert.Contains("Connection timeout", log.ToString());
        Assert.True(scene.network.mainScreen.gameObject.activeSelf);
        scene.Lines("H", "wait 0.1");
        Assert.NotNull(scene.Local);
    }

    [Fact]
    public void Terrain_TileLookupAtAndOffTheWorldsEdge()
    {
        CameraController camera = Play.Host().Local.cameraController;
        Assert.Equal("Terrain", camera.GetClosestCurrentTerrain(new Vector3(0f, 0f, 0f)).name);
        Assert.Equal("Terrain_(-4000.0, 0.0, -3000.0)", camera.GetClosestCurrentTerrain(new Vector3(-3000f, 0f, -2000f)).name);
        Assert.Equal("Terrain_(0.0, 0.0, 1000.0)", camera.GetClosestCurrentTerrain(new Vector3(1000f, 0f, 2000f)).name);
        Assert.Null(camera.GetClosestCurrentTerrain(new Vector3(1001f, 0f, 0f)));
    }

    [Fact]
    public void Respawn_IsRefusedBeforeTheCooldownUnlessCrashed()
    {
        Scene scene = Play.Host();
        PlaneController plane = scene.Local;
        plane.rb.isKinematic = true;    // held in the air, uncrashed
        scene.Lines("wait 59", "R");
        Assert.Equal(0, plane.scoreLocal);
        Assert.False(plane.respawnButton.interactable);
        scene.Lines("wait 1", "click Respawn");
        Assert.Equal(-15, plane.scoreLocal);
        Assert.False(plane.respawnButton.interactable);
    }

    [Fact]
    public void OwnBullets_NeverDamageTheirPlane()
    {
        Scene scene = Play.Host().Lines("Space 2");
        PlaneController plane = scene.Local;
        BulletController bullet = Play.All<BulletController>().First();
        bullet.transform.position = plane.body.transform.position;
        scene.Run("wait 0.02");
        Assert.True(bullet == null);
        Assert.True(plane.planeObjects.All(p => p.GetComponent<PlaneCollisionController>().cut == 0f));
        Assert.Equal(plane.initPitch, plane.pitchMult);
        Assert.Equal(0, plane.scoreLocal);
    }

    [Fact]
    public void NonBulletCollision_BreaksThePartOffAtOnce()
    {
        Scene scene = Play.Host();
        PlaneController plane = scene.Local;
        Play.Obstacle(plane.transform.TransformPoint(new Vector3(0f, 0f, 3.2f)));
        scene.Run("wait 0.02");
        Assert.False(plane.wing.GetComponent<PlaneCollisionController>().isAttached);
        Assert.Equal(plane.initLift / 1000f, plane.liftMultiplier, 6);
        Assert.Equal(0f, plane.rollMult);
        Assert.True(plane.body.GetComponent<PlaneCollisionController>().isAttached);
    }
}
