// Stand-in för spelet R.E.P.O.: bara de medlemmar som modden anropar eller patchar, med spelets namn och åtkomst.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public enum InputKey { Jump, Crouch, Sprint, Rotate }

public static class SemiFunc
{
    // Knapparna som värden håller nere.
    public static readonly HashSet<InputKey> Held = new();
    public static bool InputHold(InputKey key) => Held.Contains(key);
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => LevelGenerator.Instance != null;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new();
    private void Awake() => instance = this;
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public Vector3 physDisabledPosition = new(0, 3000, 0);
    private void Awake() => instance = this;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    internal DefaultPool multiplayerPool = new();
    private static GameObject deathHead;
    private static readonly Mesh Cube = new() { bounds = new Bounds(Vector3.zero, Vector3.one) };
    private static readonly Material Skin = new(new Dictionary<int, float> { [Shader.PropertyToID("_ColorOverlayAmount")] = 0f });

    private void Awake() => instance = this;

    // Ensam, eller som master i ett rum med aktör 2.
    public static void StartRun(bool multiplayer)
    {
        if (instance == null)
        {
            var run = new GameObject("Run Manager");
            Object.DontDestroyOnLoad(run);
            run.AddComponent<RunManager>();
            run.AddComponent<AssetManager>();
        }
        PhotonNetwork.InRoom = multiplayer;
        instance.ChangeLevel(false, false);
    }

    public void ChangeLevel(bool _completedLevel, bool _levelFailed)
    {
        Engine.LoadScene();
        new GameObject("Game Director").AddComponent<GameDirector>();
        var generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        generator.PlayerDeathHeadPrefab = deathHead ??= DeathHead();
        Engine.Frame();
        CreatePlayer(PhotonNetwork.LocalPlayer, 0f);
        if (PhotonNetwork.InRoom) CreatePlayer(new Player(2), 2f);
        new GameObject("Player Controller").AddComponent<PlayerController>();
        Engine.Frame();
        generator.Generated = true;
        generator.PlayerSpawn();
    }

    // En prefab är en tillgång utanför scenen: här under en inaktiv hållare.
    private static GameObject DeathHead()
    {
        var assets = new GameObject("Assets");
        assets.SetActive(false);
        Object.DontDestroyOnLoad(assets);
        var head = Node(assets.transform, "PlayerDeathHead", 0, 0).gameObject;
        var script = head.AddComponent<PlayerDeathHead>();
        head.AddComponent<PhysGrabObject>();
        head.AddComponent<PhysGrabObjectImpactDetector>();
        head.AddComponent<PhotonView>().ObservedComponents.AddRange(new Component[] { head.AddComponent<PhotonTransformView>(), script });
        head.AddComponent<Rigidbody>();
        head.AddComponent<RoomVolumeCheck>();
        var mesh = Cosmetic(head.transform, "Head", 0.3f, 0.3f).gameObject;
        mesh.tag = "Phys Grab Object";
        mesh.AddComponent<BoxCollider>();
        mesh.AddComponent<PhysGrabObjectCollider>();
        return head;
    }

    // Spelarens modell som spelets (se README), stående på y = 0 med ansiktet mot +z.
    private static void CreatePlayer(Player owner, float x)
    {
        var root = new GameObject($"Player {owner.ActorNumber}");
        root.transform.localPosition = new Vector3(x, 0, 0);
        var avatar = root.AddComponent<PlayerAvatar>();
        avatar.isLocal = owner == PhotonNetwork.LocalPlayer;
        avatar.photonView = root.AddComponent<PhotonView>();
        (avatar.photonView.Owner, avatar.photonView.ViewID) = (owner, PhotonNetwork.AllocateViewID(owner));
        avatar.playerHealth = root.AddComponent<PlayerHealth>();
        avatar.physGrabber = root.AddComponent<PhysGrabber>();
        avatar.physGrabber.isLocal = avatar.isLocal;

        var visuals = Node(root.transform, "Player Visuals", 0, 0).gameObject;
        avatar.playerAvatarVisuals = visuals.AddComponent<PlayerAvatarVisuals>();
        var rightArm = avatar.playerAvatarVisuals.playerAvatarRightArm = visuals.AddComponent<PlayerAvatarRightArm>();
        var body = Node(visuals.transform, "ANIM BODY BOT", 0, 1f);
        Cosmetic(body, "Body", 0.5f, 0.6f);
        Cosmetic(Node(body, "ANIM HEAD BOT", 0, 0.5f), "Head", 0.3f, 0.3f);
        foreach (var (side, sign) in new[] { ("L", -1f), ("R", 1f) })
        {
            var arm = Node(body, $"ANIM ARM {side}", sign * 0.35f, 0);
            var cosmetic = Cosmetic(arm, $"Arm {side}", 0.15f, 0.5f);
            Cosmetic(Node(Node(body, $"ANIM LEG {side} TOP", sign * 0.15f, -0.3f), $"ANIM LEG {side} BOT", 0, -0.35f), $"Leg {side}", 0.18f, 0.7f);
            if (side == "L") continue;
            (rightArm.rightArmTransform, rightArm.grabberTransform) = (arm, Node(cosmetic, "Grabber", 0, -0.25f));
            Cosmetic(rightArm.grabberTransform, "Grab Beam", 0.02f, 0.02f);
        }
    }

    private static Transform Node(Transform parent, string name, float x, float y)
    {
        var node = new GameObject(name).transform;
        node.SetParent(parent, false);
        node.localPosition = new Vector3(x, y, 0);
        return node;
    }

    private static Transform Cosmetic(Transform parent, string name, float width, float height)
    {
        var cosmetic = Node(parent, "Cosmetic Parent " + name, 0, 0);
        var mesh = Node(cosmetic, name, 0, 0);
        mesh.localScale = new Vector3(width, height, width);
        mesh.gameObject.AddComponent<MeshFilter>().sharedMesh = Cube;
        mesh.gameObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { Skin };
        return cosmetic;
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public GameObject PlayerDeathHeadPrefab;

    private void Awake() => Instance = this;
    private void Start() => PhotonNetwork.PrefabPool = RunManager.instance.multiplayerPool;
    public void PlayerSpawn() { } // Spelarna står redan på sina platser.
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    internal bool isLocal, deadSet;
    public PlayerHealth playerHealth;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PhysGrabber physGrabber;

    private void Awake() => GameDirector.instance.PlayerList.Add(this);

    private void Start() => instance = isLocal ? this : instance;

    // RPC:erna går till alla klienter; här är den här klienten den enda.
    public void PlayerDeath(int enemyIndex) { if (!deadSet) PlayerDeathRPC(enemyIndex); }
    public void PlayerDeathRPC(int enemyIndex, PhotonMessageInfo _info = default) => deadSet = true;
    public void Revive(bool _revivedByTruck = false) { if (deadSet) ReviveRPC(_revivedByTruck); }
    public void ReviveRPC(bool _revivedByTruck, PhotonMessageInfo _info = default) => deadSet = false;
}

public class PlayerAvatarVisuals : MonoBehaviour { internal PlayerAvatarRightArm playerAvatarRightArm; }
public class PlayerAvatarRightArm : MonoBehaviour { public Transform rightArmTransform, grabberTransform; }

public class PlayerHealth : MonoBehaviour
{
    internal int health = 100, maxHealth = 100;
    private PlayerAvatar playerAvatar;

    private void Awake() => playerAvatar = GetComponent<PlayerAvatar>();

    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        if (damage <= 0 || playerAvatar.deadSet || (SemiFunc.IsMultiplayer() && !playerAvatar.isLocal)) return;
        health -= damage;
        if (health > 0) return;
        playerAvatar.PlayerDeath(enemyIndex);
        health = 0;
    }
}

// En fiendes eller fällas skadande trigger.
public class HurtCollider : MonoBehaviour
{
    public int playerDamage = 10;
    private int enemyIndex = -1;

    private void PlayerHurt(PlayerAvatar _player) => _player.playerHealth.Hurt(playerDamage, true, enemyIndex);
}

// Den lokala spelarens rörelse; sparar farten och hoppkraften som användes.
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float MoveSpeed = 0.5f, SprintSpeed = 1f, CrouchSpeed = 1f, JumpForce = 20f, speedUsed, jumpForceApplied;
    public bool sprinting, Crouching;
    internal bool JumpImpulse;
    private float originalMove, originalSprint, originalCrouch, overrideSpeedMulti, overrideSpeedTimer;

    private void Awake() => (instance, originalMove, originalSprint, originalCrouch) = (this, MoveSpeed, SprintSpeed, CrouchSpeed);

    public void OverrideSpeed(float _speedMulti, float _time = 0.1f) => (overrideSpeedMulti, overrideSpeedTimer) = (_speedMulti, _time);

    private void Update() => JumpImpulse |= SemiFunc.InputHold(InputKey.Jump);

    private void FixedUpdate()
    {
        var multi = overrideSpeedTimer > 0f ? overrideSpeedMulti : 1f;
        overrideSpeedTimer -= Time.deltaTime;
        (MoveSpeed, SprintSpeed, CrouchSpeed) = (originalMove * multi, originalSprint * multi, originalCrouch * multi);
        Crouching = SemiFunc.InputHold(InputKey.Crouch);
        sprinting = SemiFunc.InputHold(InputKey.Sprint) && !Crouching;
        speedUsed = Crouching ? CrouchSpeed : sprinting ? SprintSpeed : MoveSpeed;
        jumpForceApplied = JumpImpulse ? JumpForce : 0f;
        JumpImpulse = false;
    }
}

// Greppstrålen tar det objekt som spelaren tittar på (aimPoint).
public class PhysGrabber : MonoBehaviour
{
    public bool isLocal, isRotating, grabbed;
    public float grabStrength = 1f;
    internal PhysGrabObject grabbedPhysGrabObject;
    public Vector3 aimPoint;
    private float rotationDisabledTimer;

    private void Update()
    {
        rotationDisabledTimer -= Time.deltaTime;
        if (isLocal && grabbed) ObjectTurning();
    }

    private void RayCheck(bool _grab)
    {
        var hit = Object.FindObjectsOfType<Collider>()
            .Where(c => c.enabled && c.gameObject.tag == "Phys Grab Object" && Vector3.Distance(c.transform.position, aimPoint) < 0.5f)
            .OrderBy(c => Vector3.Distance(c.transform.position, aimPoint)).FirstOrDefault();
        if (_grab && hit?.transform.parent?.GetComponent<PhysGrabObject>() is { } target)
            StartGrabbingPhysObject(new RaycastHit { point = hit.transform.position }, target);
    }

    private void StartGrabbingPhysObject(RaycastHit hit, PhysGrabObject _physGrabObject)
    {
        (grabbed, grabbedPhysGrabObject) = (true, _physGrabObject);
        _physGrabObject.playerGrabbing.Add(this);
    }

    public void ReleaseObject(int _releaseObjectViewID, float _disableTimer = 0.1f)
    {
        grabbedPhysGrabObject?.playerGrabbing.Remove(this);
        (grabbed, grabbedPhysGrabObject) = (false, null);
    }

    private void ObjectTurning()
    {
        isRotating = SemiFunc.InputHold(InputKey.Rotate) && rotationDisabledTimer <= 0f;
        if (isRotating) grabbedPhysGrabObject.transform.rotation = Quaternion.Euler(0, 45f * grabStrength, 0) * grabbedPhysGrabObject.transform.rotation;
    }

    public void OverrideDisableRotationControls() => rotationDisabledTimer = 0.1f;
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new();
    private float deactivateTimer;

    // Parkerad utan kollisioner så länge timern går.
    public void OverrideDeactivate(float time = 0.1f)
    {
        deactivateTimer = time;
        SetCollisions(false);
        transform.position = AssetManager.instance.physDisabledPosition;
    }

    public void OverrideDeactivateReset()
    {
        deactivateTimer = 0f;
        SetCollisions(true);
    }

    public void Teleport(Vector3 position, Quaternion rotation) => (transform.position, transform.rotation) = (position, rotation);

    private void Update()
    {
        if (deactivateTimer > 0f && (deactivateTimer -= Time.deltaTime) <= 0f) SetCollisions(true);
    }

    private void SetCollisions(bool on)
    {
        foreach (var collider in GetComponentsInChildren<Collider>(true)) collider.enabled = on;
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour { public bool destroyDisable; }
public class PhysGrabObjectCollider : MonoBehaviour { }
public class PlayerDeathHead : MonoBehaviour { }
public class RoomVolumeCheck : MonoBehaviour { }
