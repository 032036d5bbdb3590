/*
 * Drives the mod from the console: it loads the plugin, starts a run (multiplayer only when an
 * argument is exactly --multiplayer), then treats each input line as one command until input ends
 * or a line reads quit. Run acts on the local player and its grabber, Hold presses keys for a
 * single frame, and PrintState reports players, limb parts and sent events.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoLimbMod.Example;

// Värden: laddar pluginen som BepInEx, startar rundan och tar kommandon, ett per rad.
internal static class Program
{
    private static void Main(string[] args)
    {
        // Plugin.Awake runs during this call, so the config and Harmony patches are in place
        // before the run starts.
        Chainloader.LoadPlugins(typeof(Plugin).Assembly);
        RunManager.StartRun(args.Contains("--multiplayer"));
        for (string? line; (line = Console.ReadLine()) != null && line.Trim() != "quit";) Run(line);
    }

    internal static void Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // These are read before the switch, so held is the object grabbed before this command
        // runs.
        var player = PlayerAvatar.instance;
        var grabber = player.physGrabber;
        var held = grabber.grabbedPhysGrabObject;
        // A blank or unknown command falls through and does nothing; missing words or unparsable
        // numbers throw out of Run, nothing catches them, and Main ends.
        switch (words.FirstOrDefault())
        {
            case "frame": Engine.Frame(); break;
            case "state": PrintState(); break;
            case "hurt":
                // For example, hurt 25 0 1.5 0 makes a collider with damage 25 at (0, 1.5, 0),
                // which is also its world position because it has no parent; invariant parsing
                // accepts the dot in any locale.
                var collider = new GameObject("Hurt Collider").AddComponent<HurtCollider>();
                collider.playerDamage = int.Parse(words[1]);
                collider.transform.localPosition = new Vector3(Number(words[2]), Number(words[3]), Number(words[4]));
                AccessTools.Method(typeof(HurtCollider), "PlayerHurt").Invoke(collider, new object[] { player });
                UnityEngine.Object.Destroy(collider.gameObject);
                break;
            case "grab":
                grabber.aimPoint = LimbParts.Find(player, int.Parse(words[1]))!.transform.position;
                AccessTools.Method(typeof(PhysGrabber), "RayCheck").Invoke(grabber, new object[] { true });
                Console.WriteLine(Holding(grabber));
                break;
            case "release":
                grabber.ReleaseObject(-1);
                Console.WriteLine(Holding(grabber));
                break;
            case "rotate":
                // With nothing held the reported angle is 0; a quarter turn during the frame
                // prints Turned 90 degrees.
                var before = held != null ? held.transform.rotation : Quaternion.identity;
                Hold(InputKey.Rotate);
                Console.WriteLine($"Turned {(held != null ? Quaternion.Angle(before, held.transform.rotation) : 0f):0.#} degrees");
                break;
            case "move":
                // Each further word names an InputKey in any case, as in move rotate; an unknown
                // name throws, and move alone just runs one frame.
                Hold(words.Skip(1).Select(w => Enum.Parse<InputKey>(w, true)).ToArray());
                var c = PlayerController.instance;
                Console.WriteLine($"Speed {c.speedUsed:0.###}, sprinting {c.sprinting}, crouching {c.Crouching}, jump force {c.jumpForceApplied:0.###}");
                break;
            case "die": player.PlayerDeath(-1); break;
            case "revive": player.Revive(); break;
            case "level": RunManager.instance.ChangeLevel(true, false); break;
            case "remote":
                // The handlers on EventReceived run at once, as if actor words[1] had sent event
                // 151 carrying the integer words[2].
                PhotonNetwork.NetworkingClient.Receive(new EventData { Code = 151, Sender = int.Parse(words[1]), CustomData = int.Parse(words[2]) });
                break;
        }
    }

    // Knapparna hålls nere under en bildruta.
    private static void Hold(params InputKey[] keys)
    {
        SemiFunc.Held.UnionWith(keys);
        Engine.Frame();
        // Clearing after the frame releases the keys; if the frame throws, they stay held for
        // later commands.
        SemiFunc.Held.Clear();
    }

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static string Holding(PhysGrabber grabber) =>
        $"Holding {(grabber.grabbed ? grabber.grabbedPhysGrabObject.name : "nothing")}, grab strength {grabber.grabStrength:0.##}";

    private static void PrintState()
    {
        // An index with no renderers counts as shown, because All is true on an empty list; a
        // player without LimbVisuals throws.
        foreach (var avatar in GameDirector.instance.PlayerList)
            Console.WriteLine($"Player {avatar.photonView.ViewID}{(avatar.deadSet ? " (dead)" : "")}: lost {LimbState.Get(avatar)}, health "
                + $"{avatar.playerHealth.health}, parts shown: {string.Join(" ", Enumerable.Range(0, 5).Where(i => avatar.GetComponent<LimbVisuals>()!.Parts!.Renderers[i].All(r => r.enabled)))}");
        Console.WriteLine(Holding(PlayerAvatar.instance.physGrabber));
        foreach (var part in LimbPart.All.OrderBy(p => p.OwnerViewID).ThenBy(p => p.Index))
            Console.WriteLine($"Part {part.Index} of {part.OwnerViewID}: {(part.Active ? "placed" : "hidden")} at {part.transform.position}, "
                + $"{part.GetComponentsInChildren<MeshRenderer>(true).Length} visual copies");
        // Sent is only added to, so each state lists every event since the start.
        foreach (var sent in PhotonNetwork.Sent) Console.WriteLine($"Sent event {sent.Code} ({sent.Content}) to {sent.Receivers}");
    }
}
