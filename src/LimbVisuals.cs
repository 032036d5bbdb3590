/*
 * Per-player component that collects the model's BodyParts in Init and uses them to hide lost
 * limbs. Each LateUpdate disables the renderers of lost limbs and re-enables those of limbs that
 * were hidden last frame but are no longer lost. LimbPart, LimbParts and LimbState also read
 * Parts.
 */
using UnityEngine;

namespace RepoLimbMod;

// Döljer förlorade lemmar på en spelares modell och visar dem igen när de återfås.
internal sealed class LimbVisuals : MonoBehaviour
{
    private PlayerAvatar avatar = null!;
    /// <summary>
    /// Lost flags from the previous frame, used to notice when a limb comes back.
    /// </summary>
    private Limb hidden;

    internal BodyParts? Parts { get; private set; }

    internal void Init(PlayerAvatar playerAvatar)
    {
        avatar = playerAvatar;
        if (avatar.playerAvatarVisuals == null)
        {
            Plugin.Log.LogWarning("PlayerAvatarVisuals saknas, lemmar kan inte döljas.");
            return;
        }
        Parts = BodyParts.Collect(avatar.playerAvatarVisuals);
    }

    private void LateUpdate()
    {
        // If Init never collected parts, nothing is hidden.
        if (avatar == null || Parts == null) return;
        var lost = LimbState.Get(avatar);

        // Starts at 1, so the torso's renderers are never toggled here.
        for (var i = 1; i < BodyParts.Count; i++)
        {
            var limb = BodyParts.ToLimb(i);
            if ((lost & limb) != 0)
            {
                foreach (var renderer in Parts.Renderers[i])
                {
                    // Checked every frame while the limb is lost, so a renderer that is switched
                    // back on is turned off again.
                    if (renderer != null && renderer.enabled) renderer.enabled = false;
                }
            }
            else if ((hidden & limb) != 0)
            {
                // Lemmen är tillbaka: visa den igen.
                foreach (var renderer in Parts.Renderers[i])
                {
                    if (renderer != null) renderer.enabled = true;
                }
            }
        }
        // Stored after the loop, so a returned limb is re-enabled exactly once.
        hidden = lost;
    }
}
