using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RepoLimbMod;

// Mallen registreras när en nivå genereras.
[HarmonyPatch(typeof(LevelGenerator), "Start")]
internal static class LevelGeneratorStartPatch
{
    private static void Postfix(LevelGenerator __instance)
    {
        LimbPartTemplate.Register(__instance);
        // Varje nivå börjar med alla lemmar; nu är Photon uppe för händelserna.
        LimbState.ResetAll();
        LimbNetwork.EnsureRegistered();
    }
}

// Kroppsdelarna skapas när spelarna har spawnats.
[HarmonyPatch(typeof(LevelGenerator), "PlayerSpawn")]
internal static class PlayerSpawnPatch
{
    private static void Postfix() => LimbParts.SpawnAll();
}

// Varje spelare får LimbVisuals. DumpHierarchy skriver modellens hierarki till loggen.
[HarmonyPatch(typeof(PlayerAvatar), "Start")]
internal static class PlayerAvatarStartPatch
{
    private static void Postfix(PlayerAvatar __instance)
    {
        __instance.gameObject.AddComponent<LimbVisuals>().Init(__instance);
        if (Plugin.Cfg.DumpHierarchy.Value) Dump(__instance.playerAvatarVisuals.transform, 0);
    }

    private static void Dump(Transform transform, int depth)
    {
        // Writes one name per line, indented two spaces per depth level.
        Plugin.Log.LogInfo(new string(' ', depth * 2) + transform.name);
        for (var i = 0; i < transform.childCount; i++) Dump(transform.GetChild(i), depth + 1);
    }
}

// Den skadande triggerns position blir träffpunkt för skadan som följer.
[HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
internal static class HurtColliderPlayerHurtPatch
{
    /// <summary>
    /// Records the hurting collider's own position, not the exact contact point.
    /// </summary>
    private static void Prefix(HurtCollider __instance) => LimbState.PendingHitPoint = __instance.transform.position;
}

// Bara en skada som spelet drar av från hälsan kan kosta en lem.
[HarmonyPatch(typeof(PlayerHealth), "Hurt")]
internal static class PlayerHealthHurtPatch
{
    /// <summary>
    /// Captures health before the call. A Hurt that leaves health unchanged costs no limb.
    /// </summary>
    private static void Prefix(PlayerHealth __instance, out int __state) => __state = __instance.health;

    private static void Postfix(PlayerHealth __instance, int damage, int __state)
    {
        if (__instance.health < __state) LimbState.OnDamaged(damage, __instance.maxHealth, LimbState.PendingHitPoint);
        // Cleared after every Hurt so a later hit without a HurtCollider cannot reuse an old
        // point.
        LimbState.PendingHitPoint = null;
    }
}

// Delarna tar över den döda kroppen; den dödes egen klient räknar alla fyra lemmar som förlorade.
[HarmonyPatch(typeof(PlayerAvatar), "PlayerDeathRPC")]
internal static class PlayerDeathPatch
{
    private static void Postfix(PlayerAvatar __instance)
    {
        // Only the dead player's own client changes its state, and the others learn it from the
        // broadcast.
        if (LimbParts.OnDeath(__instance) && (!SemiFunc.IsMultiplayer() || __instance.photonView.IsMine))
            LimbState.SetLocal(Limb.Arms | Limb.Legs);
    }
}

[HarmonyPatch(typeof(PlayerAvatar), "ReviveRPC")]
internal static class RevivePatch
{
    /// <summary>
    /// Runs on every client, and OnRevive limits the state change to the owner.
    /// </summary>
    private static void Postfix(PlayerAvatar __instance) => LimbParts.OnRevive(__instance);
}

// Ett ben: lägre fart, ingen sprint, svagare hopp. Inga ben: tvingad crouch, lägre fart, inget hopp.
[HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
internal static class PlayerControllerLegsPatch
{
    private static void Prefix(PlayerController __instance, out float __state)
    {
        // Saved so Postfix can undo the multiplier. Without that it would compound every tick: 10,
        // 6, 3.6 at 0.6.
        __state = __instance.JumpForce;
        var legs = LimbState.LegsLost;
        if (legs == 0) return;
        __instance.OverrideSpeed(legs == 1 ? Plugin.Cfg.OneLegSpeed.Value : Plugin.Cfg.NoLegsSpeed.Value);
        if (legs == 1) __instance.JumpForce *= Plugin.Cfg.OneLegJump.Value;
        else __instance.JumpImpulse = false;
    }

    private static void Postfix(PlayerController __instance, float __state) => __instance.JumpForce = __state;

    // Sprint och crouch som spelet sätter går via benen.
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var sprinting = AccessTools.Field(typeof(PlayerController), nameof(PlayerController.sprinting));
        var crouching = AccessTools.Field(typeof(PlayerController), nameof(PlayerController.Crouching));
        foreach (var instruction in instructions)
        {
            // stfld takes the object and then the value from the stack, which matches the
            // (controller, value) parameters of the static setter.
            if (instruction.StoresField(sprinting)) (instruction.opcode, instruction.operand) = (OpCodes.Call, Setter(nameof(SetSprinting)));
            if (instruction.StoresField(crouching)) (instruction.opcode, instruction.operand) = (OpCodes.Call, Setter(nameof(SetCrouching)));
            yield return instruction;
        }
    }

    private static MethodInfo Setter(string name) => AccessTools.Method(typeof(PlayerControllerLegsPatch), name);
    /// <summary>
    /// Sprinting is allowed only with no legs lost.
    /// </summary>
    private static void SetSprinting(PlayerController controller, bool value) => controller.sprinting = value && LimbState.LegsLost == 0;
    /// <summary>
    /// Crouch is forced once both legs are lost.
    /// </summary>
    private static void SetCrouching(PlayerController controller, bool value) => controller.Crouching = value || LimbState.LegsLost == 2;
}

// En arm: lägre greppstyrka för det som greppas. Inga armar: inget greppas.
[HarmonyPatch(typeof(PhysGrabber), "StartGrabbingPhysObject")]
internal static class PhysGrabberGrabPatch
{
    // Strålen med sänkt styrka får sin egen tillbaka vid nästa grepp.
    private static PhysGrabber? weakened;
    /// <summary>
    /// The beam's strength before any reduction, restored on the next local grab.
    /// </summary>
    private static float ownStrength;

    private static bool Prefix(PhysGrabber __instance)
    {
        if (!__instance.isLocal) return true;
        // Restoring before reading means the reduction is always taken from the unreduced value
        // and never compounds.
        if (weakened != null) weakened.grabStrength = ownStrength;
        (weakened, ownStrength) = (LimbState.ArmsLost == 1 ? __instance : null, __instance.grabStrength);
        if (weakened != null) __instance.grabStrength *= Plugin.Cfg.OneArmGrabStrength.Value;
        // Returning false skips the grab entirely when both arms are lost.
        return LimbState.ArmsLost < 2;
    }
}

// En arm: hållna objekt kan inte vridas om OneArmBlocksRotate är på.
[HarmonyPatch(typeof(PhysGrabber), "ObjectTurning")]
internal static class PhysGrabberTurningPatch
{
    private static void Prefix(PhysGrabber __instance)
    {
        // Applied on every call, so rotation stays blocked only while exactly one arm is lost.
        if (__instance.isLocal && LimbState.ArmsLost == 1 && Plugin.Cfg.OneArmBlocksRotate.Value) __instance.OverrideDisableRotationControls();
    }
}
