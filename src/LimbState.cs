/*
 * Holds the lost-limb flags: Local for this client and a dictionary of remote flags keyed by
 * Photon actor number. SetLocal and SetRemote call LimbParts.OnStateChanged when the value
 * changes. SetLocal also broadcasts the state. OnDamaged turns a heavy enough hit into a lost limb
 * by locating the hit point within the body's bounds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RepoLimbMod;

internal static class LimbState
{
    internal static Limb Local;
    /// <summary>
    /// Set by the HurtCollider prefix, then read and cleared by the PlayerHealth.Hurt postfix.
    /// </summary>
    internal static Vector3? PendingHitPoint;

    private static readonly Dictionary<int, Limb> remote = new();

    /// <summary>
    /// Count of set bits in the masked flags, so the result is 0 to 2 for either pair.
    /// </summary>
    internal static int LegsLost => Count(Local & Limb.Legs);
    internal static int ArmsLost => Count(Local & Limb.Arms);

    // Den lokala spelarens status, eller den senast mottagna för andra spelare.
    internal static Limb Get(PlayerAvatar? avatar)
    {
        if (avatar == null) return Limb.None;
        if (!SemiFunc.IsMultiplayer() || avatar.photonView.IsMine) return Local;
        var owner = avatar.photonView.Owner;
        // Limb.None is returned until an event has been received from that player.
        return owner != null && remote.TryGetValue(owner.ActorNumber, out var lost) ? lost : Limb.None;
    }

    internal static void SetRemote(int actorNumber, Limb lost)
    {
        // On the first event from an actor, before is the default None.
        remote.TryGetValue(actorNumber, out var before);
        remote[actorNumber] = lost;
        if (before != lost) LimbParts.OnStateChanged(FindByActor(actorNumber), before, lost);
    }

    internal static void SetLocal(Limb lost)
    {
        var before = Local;
        Local = lost;
        if (before != lost) LimbParts.OnStateChanged(PlayerAvatar.instance, before, lost);
        // Broadcasts even when the value did not change.
        LimbNetwork.Broadcast();
    }

    private static PlayerAvatar? FindByActor(int actorNumber)
    {
        foreach (var avatar in GameDirector.instance.PlayerList)
        {
            var owner = avatar != null ? avatar.photonView.Owner : null;
            if (owner != null && owner.ActorNumber == actorNumber) return avatar;
        }
        return null;
    }

    internal static int Count(Limb limbs)
    {
        var count = 0;
        // Each pass clears the lowest set bit. Example: 1010 becomes 1000, then 0, so the count is
        // 2.
        for (var bits = (int)limbs; bits != 0; bits &= bits - 1) count++;
        return count;
    }

    internal static void ResetAll()
    {
        // Remote entries are cleared without notification. The local reset only runs, and only
        // broadcasts, if something was lost.
        var hadLost = Local != Limb.None;
        remote.Clear();
        if (hadLost)
        {
            Plugin.Log.LogInfo("Lemmar återställda.");
            SetLocal(Limb.None);
        }
    }

    // En tillräckligt hård träff tar lemmen i den zon där träffpunkten ligger.
    internal static void OnDamaged(int damage, int maxHealth, Vector3? hitPoint)
    {
        // Ignores hits with no hit point or below the threshold. Example: 100 max health at 0.2
        // skips a hit of 19 damage.
        if (hitPoint is not { } point || damage < maxHealth * Plugin.Cfg.MinDamagePercent.Value) return;

        var avatar = PlayerAvatar.instance;
        if (avatar == null || !TryGetBodyBounds(avatar, out var bounds)) return;

        var limb = LimbAt(point, bounds, avatar.playerAvatarVisuals.transform);
        // A hit on a limb that is already lost does nothing, and no other limb is taken in its
        // place.
        if ((Local & limb) != 0) return;

        Plugin.Log.LogInfo($"Förlorade {limb} (skada {damage}/{maxHealth}, träffpunkt {point}). Status: {Local | limb}");
        SetLocal(Local | limb);
    }

    // Världsgränser för kroppens alla renderare, från hörnen av deras meshgränser.
    internal static bool TryGetBodyBounds(PlayerAvatar? avatar, out Bounds bounds)
    {
        bounds = default;
        var parts = avatar != null ? avatar.GetComponent<LimbVisuals>()?.Parts : null;
        if (parts == null) return false;

        var found = false;
        for (var i = 0; i < BodyParts.Count; i++)
        {
            foreach (var renderer in parts.Renderers[i])
            {
                // Renderers without a MeshFilter, such as skinned ones, add nothing to the bounds.
                var mesh = renderer != null ? renderer.GetComponent<MeshFilter>()?.sharedMesh : null;
                if (mesh == null) continue;

                var local = mesh.bounds;
                for (var corner = 0; corner < 8; corner++)
                {
                    // The three low bits of corner choose the sign of each axis. Example: corner 5
                    // (binary 101) gives (+1,-1,+1).
                    var sign = new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1);
                    var point = renderer!.transform.TransformPoint(local.center + Vector3.Scale(local.extents, sign));
                    if (found)
                    {
                        bounds.Encapsulate(point);
                    }
                    else
                    {
                        // The first corner starts the bounds at zero size, and every later corner
                        // grows them.
                        bounds = new Bounds(point, Vector3.zero);
                        found = true;
                    }
                }
            }
        }

        return found;
    }

    // Övre delen är armzonen, undre benzonen. Sidan avgörs i kroppens lokala rum.
    private static Limb LimbAt(Vector3 hit, Bounds bounds, Transform body)
    {
        // Example: bounds from y 0 to 2 and a hit at y 1.2 give 0.6, which is at least 0.5, so the
        // arm zone is hit.
        var upper = Mathf.InverseLerp(bounds.min.y, bounds.max.y, hit.y) >= Plugin.Cfg.ArmZoneHeight.Value;
        var x = body.InverseTransformPoint(hit).x;
        // A hit within 0.05 of the body's center line picks a side at random.
        var left = Mathf.Abs(x) < 0.05f ? UnityEngine.Random.value < 0.5f : x < 0f;
        if (upper) return left ? Limb.LeftArm : Limb.RightArm;
        return left ? Limb.LeftLeg : Limb.RightLeg;
    }
}
