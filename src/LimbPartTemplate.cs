using System.Collections.Generic;
using System.Text;
using Photon.Pun;
using UnityEngine;

namespace RepoLimbMod;

// Mallen byggs med PlayerDeathHead som grund, en fysisk och greppbar kropp.
internal static class LimbPartTemplate
{
    internal const string PrefabId = "RepoLimbMod LimbPart";

    internal static GameObject? Template { get; private set; }

    // Bygger mallen en gång och registrerar den i Photons prefab-cache.
    internal static void Register(LevelGenerator generator)
    {
        // Built once and reused by every later level.
        if (Template == null)
        {
            if (generator.PlayerDeathHeadPrefab == null)
            {
                Plugin.Log.LogError("PlayerDeathHeadPrefab saknas, kroppsdelar kan inte skapas.");
                return;
            }
            Template = Build(generator.PlayerDeathHeadPrefab);
        }

        // Written on every call, so each client that generates a level can resolve PrefabId for
        // PhotonNetwork.Instantiate.
        RunManager.instance.multiplayerPool.ResourceCache[PrefabId] = Template;
    }

    // Komponenter som behålls på mallen, allt annat tas bort.
    private static readonly HashSet<string> Keep = new()
    {
        "Transform", "Rigidbody", "PhotonView", "PhotonTransformView", "PhysGrabObject",
        "PhysGrabObjectImpactDetector", "RoomVolumeCheck", "NotValuableObject",
    };

    private static GameObject Build(GameObject head)
    {
        var holder = new GameObject("RepoLimbMod Templates");
        // The inactive holder keeps the template's LimbPart from running Awake or Update, so the
        // template never joins LimbPart.All.
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);

        var template = Object.Instantiate(head, holder.transform);
        template.name = PrefabId;

        // Alla barn tas bort.
        for (var i = template.transform.childCount - 1; i >= 0; i--)
            Object.DestroyImmediate(template.transform.GetChild(i).gameObject);

        // Flera rundor tar även bort komponenter som andra berodde på.
        var dropped = new List<string>();
        // A component that another one requires can only go after that one. Unity's destroyed
        // objects compare equal to null, so only actual removals are logged.
        for (var round = 0; round < 4; round++)
        {
            foreach (var component in template.GetComponents<Component>())
            {
                // Matching is by short type name only.
                if (component == null || Keep.Contains(component.GetType().Name)) continue;
                var name = component.GetType().Name;
                Object.DestroyImmediate(component);
                if (component == null && !dropped.Contains(name)) dropped.Add(name);
            }
        }

        // Ett borttaget monobeteende lämnar en null-plats kvar i ObservedComponents.
        var view = template.GetComponent<PhotonView>();
        if (view != null) view.ObservedComponents?.RemoveAll(c => c == null);

        // Egen greppyta med den tagg och det lager som greppsystemet letar efter.
        var boxObject = new GameObject("Collider");
        boxObject.transform.SetParent(template.transform, false);
        boxObject.tag = "Phys Grab Object";
        boxObject.layer = LayerMask.NameToLayer("PhysGrabObject");
        // Init later sets the final size for each part.
        boxObject.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
        boxObject.AddComponent<PhysGrabObjectCollider>();

        // Added after stripping, because LimbPart is not in Keep and would otherwise be removed.
        template.AddComponent<LimbPart>();

        var message = new StringBuilder("Kroppsdelsmall skapad. Borttaget: ");
        message.Append(string.Join(", ", dropped)).Append(". Kvar: ");
        var names = new List<string>();
        foreach (var component in template.GetComponents<Component>()) names.Add(component.GetType().Name);
        message.Append(string.Join(", ", names));
        Plugin.Log.LogInfo(message.ToString());
        return template;
    }

    // Ägare och index skickas med som instantiationData.
    internal static LimbPart? Spawn(PlayerAvatar owner, int index)
    {
        // Skapas på den avstängda fysikpositionen tills delen placeras ut.
        var position = AssetManager.instance.physDisabledPosition;
        // Online, the instantiation data lets Awake call Init on each client. Offline, Init and
        // Owner are set here directly.
        if (SemiFunc.IsMultiplayer())
        {
            var instance = PhotonNetwork.Instantiate(PrefabId, position, Quaternion.identity, 0,
                new object[] { owner.photonView.ViewID, index });
            return instance != null ? instance.GetComponent<LimbPart>() : null;
        }

        var part = Object.Instantiate(Template!, position, Quaternion.identity).GetComponent<LimbPart>();
        part.Init(owner.photonView.ViewID, index);
        part.Owner = owner;
        return part;
    }
}
