/*
 * Runs the limb mod end to end on the game stubs. Each test's constructor starts a fresh
 * singleplayer level, then the test feeds text commands to the example Program and checks
 * LimbState, the LimbPart objects and the avatar renderers. Parallel runs are turned off because
 * the plugin flag, the run and the singletons are static and shared by every test.
 */
using System;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using RepoLimbMod.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RepoLimbMod.Tests;

// Pluginen laddas en gång; varje test börjar på en ny nivå och styrs som exemplet.
public sealed class LimbTests
{
    /// <summary>
    /// Static, so the plugins load only for the first instance, while xUnit creates a new instance
    /// for each test.
    /// </summary>
    private static bool loaded;
    private readonly PlayerAvatar player;

    public LimbTests()
    {
        if (!loaded) BepInEx.Bootstrap.Chainloader.LoadPlugins(typeof(Plugin).Assembly);
        loaded = true;
        RunManager.StartRun(false);
        Run("frame");
        player = PlayerAvatar.instance;
    }

    private static void Run(params string[] lines) => Array.ForEach(lines, Program.Run);
    private static LimbPart Part(PlayerAvatar owner, int index) => LimbParts.Find(owner, index)!;
    private static bool Shown(PlayerAvatar avatar, int index) => avatar.GetComponent<LimbVisuals>()!.Parts!.Renderers[index].All(r => r.enabled);

    [Fact]
    public void EveryPlayerGetsFivePartsParkedFromOneTemplate()
    {
        // Read before the new level, so the final Assert.Same shows that the level change keeps
        // the same template. The y of 3000 is the stub AssetManager's parking position.
        var template = LimbPartTemplate.Template;
        Run("level", "frame");
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, LimbPart.All.Select(p => p.Index).OrderBy(i => i));
        Assert.All(LimbPart.All, p => Assert.True(!p.Active && p.transform.position.y == 3000 && !p.GetComponentInChildren<BoxCollider>().enabled));
        Assert.Same(template, LimbPartTemplate.Template);
    }

    [Fact]
    public void HitOfAFifthOfHealthCostsTheLimbInItsZoneAndPlacesItsPart()
    {
        // Under en femtedel, och utan träffpunkt: ingen lem.
        Run("hurt 19 0.35 1 0");
        player.playerHealth.Hurt(20, true);
        // The third hit lands on the left arm, which is already lost, so the state stays LeftArm |
        // RightLeg and only indices 1 and 4 are hidden.
        Run("hurt 20 -0.35 1 0", "hurt 20 0.15 0.3 0", "hurt 20 -0.35 1.1 0", "frame");
        Assert.Equal(Limb.LeftArm | Limb.RightLeg, LimbState.Local);
        Assert.Equal(new[] { true, false, true, true, false }, Enumerable.Range(0, 5).Select(i => Shown(player, i)));
        var arm = Part(player, 1);
        Assert.True(arm.Active && Vector3.Distance(arm.transform.position, new Vector3(-0.35f, 1f, 0)) < 0.01f);
        Assert.Single(arm.GetComponentsInChildren<MeshRenderer>());
    }

    [Fact]
    public void DeathPlacesPartsReviveGivesBackAnArmAndALegNewLevelRestoresAll()
    {
        Run("hurt 30 -0.35 1 0", "die");
        Assert.True(LimbPart.All.All(p => p.Active));
        Run("revive", "frame");
        // Death placed every part. Revive leaves one arm and one leg lost, so part 0 goes inactive
        // and each of parts 1 to 4 is shown exactly when it is not placed.
        Assert.True(LimbState.ArmsLost == 1 && LimbState.LegsLost == 1 && !Part(player, 0).Active);
        Assert.All(Enumerable.Range(1, 4), i => Assert.Equal(Shown(player, i), !Part(player, i).Active));
        Run("level", "frame");
        Assert.True(LimbState.Local == Limb.None && Enumerable.Range(0, 5).All(i => Shown(PlayerAvatar.instance, i)));
    }

    [Fact]
    public void RemoteStateHidesTheirLimbAndPlacesTheirPartAndLocalChangeIsSent()
    {
        RunManager.StartRun(true);
        var other = GameDirector.instance.PlayerList.Single(p => !p.isLocal);
        Run("remote 2 4");
        // Skada på en annan spelares avatar tar spelet inte emot här.
        LimbState.PendingHitPoint = new Vector3(1.65f, 1f, 0);
        // The stub's Hurt returns early for a non-local avatar in multiplayer, so the change at
        // index 3 comes from the "remote 2 4" line, not from this hit.
        other.playerHealth.Hurt(30, true);
        Run("frame");
        Assert.True(!Shown(other, 3) && Part(other, 3).Active && Part(other, 3).GetComponentInChildren<MeshRenderer>() != null);
        Run("hurt 30 0.15 0.3 0");
        // The local right-leg loss is the last thing sent, with code 151 and content 8, the
        // RightLeg value.
        Assert.Equal(((byte)151, (object)8), (PhotonNetwork.Sent[^1].Code, PhotonNetwork.Sent[^1].Content));
    }

    [Fact]
    public void LegsLostSlowTheMoveBlockSprintAndWeakenOrBlockTheJump()
    {
        var controller = PlayerController.instance;
        (float, bool, bool, double) Move()
        {
            Run("move sprint jump");
            return (controller.speedUsed, controller.sprinting, controller.Crouching, Math.Round(controller.jumpForceApplied, 3));
        }
        // With one leg lost, 0.3 equals the stub MoveSpeed of 0.5 times 0.6 and 12 equals
        // JumpForce 20 times 0.6. With both lost, the player crouches at 0.6 and cannot jump.
        // Rounding absorbs float error in the jump force.
        Assert.Equal((1f, true, false, 20), Move());
        Run("hurt 30 0.15 0.3 0");
        Assert.Equal((0.3f, false, false, 12), Move());
        Run("hurt 30 -0.15 0.3 0");
        Assert.Equal((0.6f, false, true, 0), Move());
    }

    [Fact]
    public void ArmsLostWeakenTheGripBlockRotatingAndGrabbing()
    {
        var grabber = player.physGrabber;
        (float, bool) GrabAndRotate()
        {
            Run("grab 4", "rotate");
            // A failed grab reports 0, so the last expected result means nothing was grabbed.
            var result = (grabber.grabbed ? grabber.grabStrength : 0f, grabber.isRotating);
            Run("release");
            return result;
        }
        // A lost leg leaves grip and rotation unchanged.
        Run("hurt 30 0.15 0.3 0");
        Assert.Equal((1f, true), GrabAndRotate());
        Run("hurt 30 -0.35 1 0");
        Assert.Equal((0.5f, false), GrabAndRotate());
        Run("hurt 30 0.35 1 0");
        Assert.Equal((0f, false), GrabAndRotate());
    }
}
