/*
 * Splits a player model into five slots, torso at index 0 and the four limbs at 1 to 4, and
 * collects the mesh renderers that belong to each slot. ToLimb and ToIndex convert between slot
 * numbers and Limb flags. Collect finds each slot's root transform by name and then filters that
 * root's renderers into the slot's list. Center averages a slot's renderer positions. Other
 * classes index Roots and Renderers by these same slot numbers, so the mapping has to stay
 * consistent everywhere.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RepoLimbMod;

internal sealed class BodyParts
{
    internal const int Torso = 0;
    internal const int Count = 5;
    /// <summary>
    /// An entry stays null when its named transform is not found. Collect gives every slot a list
    /// in Renderers, and that list is empty when the root is missing.
    /// </summary>
    internal readonly Transform[] Roots = new Transform[Count];
    internal readonly List<Renderer>[] Renderers = new List<Renderer>[Count];

    /// <summary>
    /// Index 0 (the torso) and any value outside 1 to 4 map to Limb.None.
    /// </summary>
    internal static Limb ToLimb(int index)
    {
        switch (index)
        {
            case 1: return Limb.LeftArm;
            case 2: return Limb.RightArm;
            case 3: return Limb.LeftLeg;
            case 4: return Limb.RightLeg;
            default: return Limb.None;
        }
    }

    /// <summary>
    /// Reverse of ToLimb. Any value that is not exactly one limb flag, including None or combined
    /// flags, falls back to the torso index 0.
    /// </summary>
    internal static int ToIndex(Limb limb)
    {
        switch (limb)
        {
            case Limb.LeftArm: return 1;
            case Limb.RightArm: return 2;
            case Limb.LeftLeg: return 3;
            case Limb.RightLeg: return 4;
            default: return Torso;
        }
    }

    // Bryter ner spelarmodellen i fem delar med dess renderare i varje.
    internal static BodyParts Collect(PlayerAvatarVisuals visuals)
    {
        var parts = new BodyParts();
        // Passing true includes inactive transforms, so hidden parts of the model are found as
        // well.
        var all = visuals.GetComponentsInChildren<Transform>(true);
        var rightArm = visuals.playerAvatarRightArm != null
            ? visuals.playerAvatarRightArm.rightArmTransform : null;
        // The head is not a slot of its own. It is used only to keep head renderers out of the
        // torso list.
        var head = Find(all, "ANIM HEAD BOT");

        parts.Roots[Torso] = Find(all, "ANIM BODY BOT");
        parts.Roots[ToIndex(Limb.LeftArm)] = Find(all, "ANIM ARM L");
        // Prefers the transform held by the right-arm component and falls back to a name lookup
        // when that is null.
        parts.Roots[ToIndex(Limb.RightArm)] = rightArm != null ? rightArm : Find(all, "ANIM ARM R");
        // The BOT transform is preferred. The TOP transform is used only when no BOT transform
        // exists. The same applies to the right leg.
        parts.Roots[ToIndex(Limb.LeftLeg)] = Find(all, "ANIM LEG L BOT") ?? Find(all, "ANIM LEG L TOP");
        parts.Roots[ToIndex(Limb.RightLeg)] = Find(all, "ANIM LEG R BOT") ?? Find(all, "ANIM LEG R TOP");

        // Greppstrålen räknas inte till armen.
        var grabber = visuals.playerAvatarRightArm != null
            ? visuals.playerAvatarRightArm.grabberTransform : null;

        for (var i = 0; i < Count; i++)
        {
            var list = new List<Renderer>();
            var root = parts.Roots[i];
            // A missing root logs a warning and stores an empty list, so Renderers[i] is never
            // null after Collect.
            if (root == null)
            {
                Plugin.Log.LogWarning($"Hittade ingen transform för kroppsdel {i}.");
                parts.Renderers[i] = list;
                continue;
            }

            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Only plain and skinned mesh renderers are kept. Other renderer types are
                // skipped.
                if (renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer) continue;
                if (grabber != null && renderer.transform.IsChildOf(grabber)) continue;
                // Keeps a renderer only if some transform between it and the root has a name
                // starting with "Cosmetic Parent".
                if (!UnderCosmeticParent(renderer.transform, root)) continue;
                // Lemmarna och huvudet hänger inuti kroppens träd men hör inte till bålen.
                if (i == Torso && (UnderAny(renderer.transform, parts.Roots, ToIndex(Limb.LeftArm))
                    || (head != null && renderer.transform.IsChildOf(head)))) continue;
                // The torso check above relies on the limb roots, which were already filled in
                // before this loop starts.
                list.Add(renderer);
            }

            parts.Renderers[i] = list;
        }

        return parts;
    }

    // Mitt mellan delens renderare, eller där roten är om de saknas.
    internal Vector3 Center(int index)
    {
        var list = Renderers[index];
        // With no renderers, the root's position is used, or Vector3.zero when the root is null as
        // well.
        if (list.Count == 0) return Roots[index] != null ? Roots[index].position : Vector3.zero;

        var sum = Vector3.zero;
        foreach (var renderer in list) sum += renderer.transform.position;
        // Example: renderers at (0,1,0) and (0,3,0) sum to (0,4,0), and dividing by 2 gives
        // (0,2,0).
        return sum / list.Count;
    }

    /// <summary>
    /// Checks roots from index from upward. Collect passes 1, so only limb roots count and a
    /// renderer is never excluded for being under the torso root itself.
    /// </summary>
    private static bool UnderAny(Transform t, Transform[] roots, int from)
    {
        for (var i = from; i < roots.Length; i++)
            if (roots[i] != null && t.IsChildOf(roots[i])) return true;
        return false;
    }

    /// <summary>
    /// Walks the parent chain from t up to, but not including, root. If root is not an ancestor,
    /// the walk continues to the top of the hierarchy.
    /// </summary>
    private static bool UnderCosmeticParent(Transform t, Transform root)
    {
        for (var p = t; p != null && p != root; p = p.parent)
            if (p.name.StartsWith("Cosmetic Parent")) return true;
        return false;
    }

    /// <summary>
    /// Returns the first transform in array order whose name matches exactly, or null. If several
    /// transforms share a name, the first one wins.
    /// </summary>
    private static Transform? Find(Transform[] all, string name)
    {
        foreach (var t in all) if (t.name == name) return t;
        return null;
    }
}
