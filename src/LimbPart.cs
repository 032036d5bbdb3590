/*
 * Behaviour on each spawned body-part object. The object is identified by its owner's view ID and
 * a slot index, and it shows a copy of the owner's renderers for that slot. The static All list
 * holds every live instance, and LimbParts.Find searches it. Update resolves the owner lazily and
 * builds the visual copy once the owner's LimbVisuals has collected its parts. Place and Hide
 * switch Active and the grab object's deactivation. On the master, Update keeps inactive parts
 * deactivated once the level has been generated.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace RepoLimbMod;

// En fysisk kroppsdel som spelaren kan ta tag i som vilket objekt som helst.
internal sealed class LimbPart : MonoBehaviour
{
    internal static readonly List<LimbPart> All = new();

    /// <summary>
    /// -1 means not yet initialised. Update only looks up the owner when this value is positive.
    /// </summary>
    internal int OwnerViewID = -1;
    internal int Index = -1;
    internal PlayerAvatar? Owner;
    // Utplacerad i världen. Inaktiv betyder dold under rundan.
    internal bool Active;
    internal PhysGrabObject Grab = null!;
    /// <summary>
    /// Both Index 0 (the torso) and the unset value -1 give Limb.None.
    /// </summary>
    internal Limb Limb => BodyParts.ToLimb(Index);

    private PhotonView view = null!;
    private bool visualsBuilt;

    private void Awake()
    {
        Grab = GetComponent<PhysGrabObject>();
        view = GetComponent<PhotonView>();
        // Added here and removed in OnDestroy, so All only holds objects that have not been
        // destroyed.
        All.Add(this);

        // Kroppsdelar ska inte förstöras av stötar.
        var detector = GetComponent<PhysGrabObjectImpactDetector>();
        if (detector != null) detector.destroyDisable = true;

        // Networked copies receive [ownerViewID, index] as instantiation data. The singleplayer
        // spawn path calls Init directly instead.
        if (view != null && view.InstantiationData is { Length: 2 } data
            && data[0] is int ownerViewID && data[1] is int index)
        {
            Init(ownerViewID, index);
        }
    }

    private void OnDestroy() => All.Remove(this);

    internal void Init(int ownerViewID, int index)
    {
        OwnerViewID = ownerViewID;
        Index = index;
        name = $"RepoLimbMod Part {index} ({ownerViewID})";
        var collider = GetComponentInChildren<BoxCollider>();
        if (collider != null)
        {
            // The torso gets the largest box. Indices up to 2 (the arms) get thin boxes, and the
            // leg indices get slightly larger ones.
            collider.size = index == BodyParts.Torso
                ? new Vector3(0.45f, 0.5f, 0.35f)
                : index <= 2 ? new Vector3(0.15f, 0.4f, 0.15f) : new Vector3(0.18f, 0.45f, 0.18f);
        }
    }

    private void Update()
    {
        // Retried every frame until PhotonView.Find returns a view that carries a PlayerAvatar.
        if (Owner == null && OwnerViewID > 0)
        {
            var photonView = PhotonView.Find(OwnerViewID);
            Owner = photonView != null ? photonView.GetComponent<PlayerAvatar>() : null;
        }

        // visualsBuilt is only set inside BuildVisuals once the owner's parts are available, so
        // the build is retried each frame until then.
        if (!visualsBuilt && Owner != null)
        {
            BuildVisuals();
        }

        // Inaktiva delar hålls avstängda av värden när nivån är klar.
        if (!Active && Grab != null && SemiFunc.IsMasterClientOrSingleplayer()
            && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated)
        {
            // The short deactivation is renewed every frame while the part is inactive, so it
            // stays switched off.
            Grab.OverrideDeactivate(0.1f);
        }
    }

    internal void Place(Vector3 position, Quaternion rotation)
    {
        Active = true;
        // The deactivation is reset before teleporting, so the part becomes usable at its new
        // position.
        Grab.OverrideDeactivateReset();
        Grab.Teleport(position, rotation);
    }

    internal void Hide()
    {
        Active = false;
        Grab.OverrideDeactivate(0.1f);
    }

    // Släpper delen om den lokala spelaren håller i den.
    internal void ReleaseLocalGrab()
    {
        if (Grab == null) return;
        // Iterates a snapshot, so changes to playerGrabbing during the release do not disturb the
        // loop.
        foreach (var grabber in Grab.playerGrabbing.ToList())
        {
            // Only local grabbers are released. Each client calls this method and lets go of its
            // own grip.
            if (grabber != null && grabber.isLocal) grabber.ReleaseObject(view.ViewID, 0.25f);
        }
    }

    private void BuildVisuals()
    {
        var parts = Owner!.GetComponent<LimbVisuals>()?.Parts;
        // Returning before visualsBuilt is set means a retry next frame. A null root further down
        // still counts as built and is never retried.
        if (parts == null || Index is < 0 or >= BodyParts.Count) return;
        visualsBuilt = true;
        var root = parts.Roots[Index];
        if (root == null) return;

        var visual = new GameObject("Visual");
        visual.transform.SetParent(transform, false);

        var offsets = new List<Transform>();
        foreach (var renderer in parts.Renderers[Index])
        {
            // Only renderers with a MeshFilter and a shared mesh are copied. Renderers without a
            // MeshFilter are skipped.
            var source = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
            if (source == null || source.sharedMesh == null) continue;

            var copy = new GameObject(renderer!.name);
            copy.transform.SetParent(visual.transform, false);
            // Lokalt mot pivoten så skalan hamnar rätt oavsett kroppens rotationer.
            copy.transform.localPosition = root.InverseTransformPoint(renderer.transform.position);
            copy.transform.localRotation = Quaternion.Inverse(root.rotation) * renderer.transform.rotation;
            // Component-wise ratio. Example: renderer scale (0.5,1,1) over root scale
            // (0.5,0.5,0.5) gives (1,2,2).
            copy.transform.localScale = Divide(renderer.transform.lossyScale, root.lossyScale);

            copy.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
            var copyRenderer = copy.AddComponent<MeshRenderer>();
            // The copies get new material instances, so changing them leaves the player model's
            // own materials untouched.
            copyRenderer.sharedMaterials = CopyWithoutHurtFlash(renderer.sharedMaterials);
            offsets.Add(copy.transform);
        }

        // Mitten av kopiorna i pivoten, så greppet känns i delens mitt.
        if (offsets.Count > 0)
        {
            var sum = Vector3.zero;
            foreach (var offset in offsets) sum += offset.localPosition;
            // Example: copies at (0,0.2,0) and (0,0.4,0) average (0,0.3,0), and the visual is
            // shifted by (0,-0.3,0).
            visual.transform.localPosition = -sum / offsets.Count;
        }
    }

    /// <summary>
    /// The shader property ID is looked up once and shared by every copy.
    /// </summary>
    private static readonly int HurtAmount = Shader.PropertyToID("_ColorOverlayAmount");

    // Egna materialinstanser för kopiorna, med skadeblinkningen nollställd.
    private static Material[] CopyWithoutHurtFlash(Material[] source)
    {
        var copies = new Material[source.Length];
        for (var i = 0; i < source.Length; i++)
        {
            // Null material slots stay null in the result, so the array length still matches the
            // source.
            if (source[i] == null) continue;
            copies[i] = new Material(source[i]);
            if (copies[i].HasProperty(HurtAmount)) copies[i].SetFloat(HurtAmount, 0f);
        }
        return copies;
    }

    /// <summary>
    /// Divides each component separately. A zero component in b yields infinity or NaN.
    /// </summary>
    private static Vector3 Divide(Vector3 a, Vector3 b) => new(a.x / b.x, a.y / b.y, a.z / b.z);
}
