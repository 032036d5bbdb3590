/*
 * Finds body parts by owner and slot, and decides where they appear. SpawnAll creates five parts
 * per player. OnStateChanged places or hides limb parts when a player's lost flags change. OnDeath
 * and OnRevive handle the torso. Only the master or singleplayer moves parts, while every client
 * releases its own grip. Placement positions come from the owner's LimbVisuals parts.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace RepoLimbMod;

internal static class LimbParts
{
    /// <summary>
    /// Linear scan of LimbPart.All. Returns null for a null owner or when no part matches.
    /// </summary>
    internal static LimbPart? Find(PlayerAvatar? owner, int index)
    {
        if (owner == null) return null;
        var viewID = owner.photonView.ViewID;
        foreach (var part in LimbPart.All)
        {
            if (part != null && part.OwnerViewID == viewID && part.Index == index) return part;
        }
        return null;
    }

    /// <summary>
    /// The torso part serves as the marker that a player's set of parts already exists.
    /// </summary>
    internal static bool HasParts(PlayerAvatar owner) => Find(owner, BodyParts.Torso) != null;

    // Värden skapar kroppsdelar åt hela laget, inte bara åt den lokala spelaren.
    internal static void SpawnAll()
    {
        // Runs only on the master or in singleplayer, only in levels, and only after the template
        // has been built.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()
            || LimbPartTemplate.Template == null) return;
        foreach (var avatar in GameDirector.instance.PlayerList)
        {
            // Players who already have a torso part are skipped, so repeated calls do not create
            // duplicates.
            if (avatar == null || HasParts(avatar)) continue;
            for (var i = 0; i < BodyParts.Count; i++) LimbPartTemplate.Spawn(avatar, i);
        }
    }

    // Förlorade lemmar placeras ut vid kroppen, återfådda göms. Bara värden flyttar delarna.
    internal static void OnStateChanged(PlayerAvatar? avatar, Limb before, Limb after)
    {
        if (avatar == null) return;
        var master = SemiFunc.IsMasterClientOrSingleplayer();

        // Starts at 1, so the torso is never placed or hidden here.
        for (var i = 1; i < BodyParts.Count; i++)
        {
            var limb = BodyParts.ToLimb(i);
            var wasLost = (before & limb) != 0;
            var isLost = (after & limb) != 0;
            var part = Find(avatar, i);
            // Skips slots that have no part and limbs whose flag did not change.
            if (part == null || wasLost == isLost) continue;

            if (isLost)
            {
                // A part that is already active is not moved again. Nothing is placed while the
                // avatar is dead.
                if (master && !part.Active && !avatar.deadSet) PlaceFromBody(avatar, part);
            }
            else
            {
                // Every client releases its own grip, but only the master hides the part.
                part.ReleaseLocalGrab();
                if (master) part.Hide();
            }
        }
    }

    // Kroppen dog: bålen och de lemmar som ännu satt kvar placeras ut där kroppen var.
    internal static bool OnDeath(PlayerAvatar avatar)
    {
        // Returns false when no parts exist, and the death patch then leaves the lost flags
        // unchanged.
        if (!HasParts(avatar)) return false;
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            // Read before the death patch marks all limbs as lost, so only the limbs still
            // attached are placed below.
            var lost = LimbState.Get(avatar);
            PlaceFromBody(avatar, Find(avatar, BodyParts.Torso));
            for (var i = 1; i < BodyParts.Count; i++)
            {
                var part = Find(avatar, i);
                if ((lost & BodyParts.ToLimb(i)) == 0 && part != null && !part.Active)
                    PlaceFromBody(avatar, part);
            }
        }
        return true;
    }

    // Vid återupplivning göms bålen och spelaren får tillbaka en arm och ett ben.
    internal static void OnRevive(PlayerAvatar avatar)
    {
        if (!HasParts(avatar)) return;
        // Cannot be null here, because HasParts above already found it.
        var torso = Find(avatar, BodyParts.Torso)!;
        torso.ReleaseLocalGrab();

        if (SemiFunc.IsMasterClientOrSingleplayer()) torso.Hide();

        // Varje spelare styr sin egen status.
        if (!SemiFunc.IsMultiplayer() || avatar.photonView.IsMine)
        {
            // Example: arm = LeftArm and leg = RightLeg leaves RightArm | LeftLeg as the lost set.
            var arm = UnityEngine.Random.value < 0.5f ? Limb.LeftArm : Limb.RightArm;
            var leg = UnityEngine.Random.value < 0.5f ? Limb.LeftLeg : Limb.RightLeg;
            LimbState.SetLocal((Limb.LeftArm | Limb.RightArm | Limb.LeftLeg | Limb.RightLeg) & ~(arm | leg));
            Plugin.Log.LogInfo($"Revive: fick tillbaka {arm} och {leg}.");
        }
    }

    private static void PlaceFromBody(PlayerAvatar avatar, LimbPart? part)
    {
        var parts = avatar.GetComponent<LimbVisuals>()?.Parts;
        // Nothing is placed when the root for that slot is missing. Otherwise the part goes to the
        // slot's center with the root's rotation.
        if (part == null || parts == null || parts.Roots[part.Index] == null) return;
        part.Place(parts.Center(part.Index), parts.Roots[part.Index]!.rotation);
    }
}
