// Stand-in for the host game's types (the host game is not available here): the fields and
// methods the plug-in reads and patches, with plain values.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public class Item : ScriptableObject
{
    public string itemName;
    public int creditsWorth;
    public GameObject spawnPrefab;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public bool isScrap;
    public float verticalOffset;
    public float weight = 1f;
    public string grabAnim;
    public AudioClip grabSFX, dropSFX, pocketSFX;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public bool canBeGrabbedBeforeGameStart, itemSpawnsOnGround, allowDroppingAheadOfPlayer, isConductiveMetal, requiresBattery, holdButtonUse, syncUseFunction;
    public int highestSalePercentage;
    public Vector3 restingRotation;
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public string[] toolTips;
    public Sprite itemIcon;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable, grabbableToEnemies;
    public bool isHeld, isHeldByEnemy, isPocketed;
    public bool isInFactory, isInElevator, isInShipRoom;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public MeshRenderer mainObjectRenderer;
    public int scrapValue;
    public float fallTime = 1f;
    public Vector3 startFallingPosition, targetFloorPosition;

    public virtual void Start() { }

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    /// <summary>A held item follows its holder's hand, moved by the item's offsets.</summary>
    public virtual void LateUpdate()
    {
        if (parentObject == null) return;
        transform.rotation = parentObject.rotation * Quaternion.Euler(itemProperties.rotationOffset);
        transform.position = parentObject.position + parentObject.rotation * itemProperties.positionOffset;
    }
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public bool canDie = true;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead;
    public bool isOutside;
    public NavMeshAgent agent;
    public Transform eye;
    public Animator creatureAnimator;
    public AudioSource creatureSFX, creatureVoice;
    public int enemyHP = 3;
    public PlayerControllerB targetPlayer;

    /// <summary>A hit takes force from its HP; at none left, an enemy that can die dies.</summary>
    public virtual void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        enemyHP -= force;
        if (enemyHP <= 0 && (enemyType == null || enemyType.canDie)) isEnemyDead = true;
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (agent == null) return false;
        return agent.SetDestination(position);
    }
}

public interface IHittable { }

/// <summary>A facility door: closed until opened; enemies (and pets) open it as an enemy does.</summary>
public class DoorLock : NetworkBehaviour
{
    public bool isDoorOpened, isLocked;
    public NavMeshObstacle navMeshObstacle;

    public void OpenDoorAsEnemyServerRpc()
    {
        if (isLocked || isDoorOpened) return;
        isDoorOpened = true;
        if (navMeshObstacle != null) navMeshObstacle.enabled = false;
        foreach (var c in GetComponentsInChildren<Collider>()) if (!c.isTrigger) c.enabled = false;
    }
}

/// <summary>A facility entrance; the one with the same id on the other side is its partner.</summary>
public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;

    /// <summary>Takes the local player through to the partner entrance.</summary>
    public void TeleportPlayer()
    {
        var player = GameNetworkManager.Instance.localPlayerController;
        foreach (var other in FindObjectsOfType<EntranceTeleport>())
        {
            if (other.entranceId != entranceId || other.isEntranceToBuilding == isEntranceToBuilding) continue;
            player.transform.position = other.entrancePoint.position + other.entrancePoint.forward * 1.2f;
            player.isInsideFactory = isEntranceToBuilding;
            return;
        }
    }
}
/// <summary>A facility object the terminal controls; a big steel door stays shut until it is opened.</summary>
public class TerminalAccessibleObject : NetworkBehaviour
{
    public bool isBigDoor, isDoorOpen;
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    public bool isBool;
    public bool boolValue;

    public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false, bool setBoolFalse = false)
    {
        if (isBool) boolValue = overrideBool ? !setBoolFalse : !boolValue;
    }
}

public class InteractEvent : UnityEvent<PlayerControllerB> { }

public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip;
    public Sprite hoverIcon;
    public bool interactable, oneHandedItemAllowed, twoHandedItemAllowed, holdInteraction, interactCooldown;
    public InteractEvent onInteract = new InteractEvent();
}

public class ScanNodeProperties : MonoBehaviour
{
    public int nodeType, minRange, maxRange, creatureScanID;
    public bool requiresLineOfSight;
    public string headerText, subText;
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int maxCharactersToType;
    // A purchase page: the item (index in buyableItemsList) or unlockable (index in the ship's
    // unlockables) it sells, its price, and whether it only asks for confirmation.
    public int buyItemIndex = -1, shipUnlockableID = -1, itemCost;
    public bool isConfirmationNode;
    public CompatibleNoun[] terminalOptions;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
    public CompatibleNoun(TerminalKeyword noun, TerminalNode result) { this.noun = noun; this.result = result; }
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns;
    public TerminalNode specialKeywordResult;
    public TerminalKeyword defaultVerb;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

/// <summary>
/// The ship terminal: a typed line (the last textAdded characters of the screen text) is parsed
/// into a node by its keywords, and the node is loaded: a purchase page charges the credits and
/// orders the item or unlocks the furniture, and its text replaces or extends the screen.
/// </summary>
public class Terminal : NetworkBehaviour
{
    public TerminalNodesList terminalNodes;
    public int groupCredits;
    public TMPro.TMP_InputField screenText;
    public string currentText = "";
    public int textAdded;
    public bool modifyingText;
    public int playerDefinedAmount = 1;
    public Item[] buyableItemsList = new Item[0];
    public List<int> orderedItemsFromTerminal = new List<int>();
    public TerminalNode currentNode;

    private void Awake() { }

    private void Start() { currentText = screenText.text; }

    /// <summary>Enter pressed: the typed line is parsed and its node loaded.</summary>
    public void OnSubmit()
    {
        if (textAdded <= 0) return;
        LoadNewNode(ParsePlayerSentence());
    }

    private TerminalNode ParsePlayerSentence()
    {
        string typed = screenText.text.Substring(screenText.text.Length - textAdded).ToLowerInvariant();
        var words = new List<string>(typed.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries));
        if (words.Count == 0) return Text("");
        if (currentNode != null && currentNode.terminalOptions != null)
            foreach (var option in currentNode.terminalOptions)
                if (option.noun != null && option.noun.word.StartsWith(words[0])) return option.result;
        int amount = 1;
        TerminalKeyword verb = null;
        for (int i = 0; i < words.Count; i++)
        {
            string w = words[i];
            if (int.TryParse(w, out int n)) { amount = Mathf.Clamp(n, 0, 10); continue; }
            TerminalKeyword kw = System.Array.Find(terminalNodes.allKeywords, k => k != null && k.word == w);
            if (kw == null) continue;
            if (kw.isVerb) { verb = verb ?? kw; continue; }
            if (verb == null && kw.specialKeywordResult != null) return kw.specialKeywordResult;
            var withVerb = verb ?? kw.defaultVerb;
            if (withVerb == null || withVerb.compatibleNouns == null) continue;
            foreach (var cn in withVerb.compatibleNouns)
                if (cn.noun == kw)
                {
                    if (i + 1 < words.Count && int.TryParse(words[i + 1], out int after)) amount = Mathf.Clamp(after, 0, 10);
                    playerDefinedAmount = amount;
                    return cn.result;
                }
        }
        return Text(verb != null ? "Nothing here goes with that word." : "That word is not known.");
    }

    private static TerminalNode Text(string text)
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = "\n" + text + "\n\n";
        node.clearPreviousText = true;
        return node;
    }

    public void LoadNewNode(TerminalNode node)
    {
        modifyingText = true;
        if (node.buyItemIndex != -1 || node.shipUnlockableID != -1)
        {
            int amount = node.buyItemIndex != -1 ? playerDefinedAmount : 1;
            int total = node.itemCost * amount;
            bool owned = node.shipUnlockableID != -1 && StartOfRound.Instance.unlockablesList.unlockables[node.shipUnlockableID].hasBeenUnlockedByPlayer;
            if (owned) node = Text("You already have this item.");
            else if (groupCredits < total) node = Text("You could not afford these items!\nYour balance is $" + groupCredits + ". Total cost of these items is $" + total + ".");
            else if (!node.isConfirmationNode)
            {
                if (node.buyItemIndex != -1) BuyItemsServerRpc(Enumerable.Repeat(node.buyItemIndex, amount).ToArray(), groupCredits - total);
                else StartOfRound.Instance.BuyShipUnlockableServerRpc(node.shipUnlockableID, groupCredits - total);
            }
        }
        currentNode = node;
        string text = TextPostProcess(node.displayText, node);
        screenText.text = node.clearPreviousText ? text : screenText.text + text;
        currentText = screenText.text;
        textAdded = 0;
        modifyingText = false;
    }

    private string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        var list = new System.Text.StringBuilder();
        foreach (var item in buyableItemsList)
            list.Append("\n* ").Append(item.itemName).Append("  //  Price: $").Append(item.creditsWorth);
        return modifiedDisplayText.Replace("[buyableItemsList]", list.ToString())
            .Replace("[playerCredits]", "$" + groupCredits)
            .Replace("[variableAmount]", playerDefinedAmount.ToString())
            .Replace("[totalCost]", "$" + node.itemCost * playerDefinedAmount);
    }

    /// <summary>The bought items join the next delivery; the new balance is the group's.</summary>
    public void BuyItemsServerRpc(int[] boughtItems, int newGroupCredits)
    {
        orderedItemsFromTerminal.AddRange(boughtItems);
        groupCredits = newGroupCredits;
    }
}

public class UnlockableItem
{
    public string unlockableName;
    public GameObject prefabObject;
    public int unlockableType;
    public bool IsPlaceable, spawnPrefab, alwaysInStock, canBeStored, alreadyUnlocked, hasBeenUnlockedByPlayer;
    public int maxNumber;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; set; }
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public AllItemsList allItemsList;
    public UnlockablesList unlockablesList;
    public Transform elevatorTransform, propsContainer;
    public Transform[] playerSpawnPositions = new Transform[0];
    public Collider shipInnerRoomBounds;
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving, allPlayersDead;
    public int collidersAndRoomMaskAndDefault = -1;
    public SelectableLevel currentLevel;
    public Camera activeCamera;

    float leftAt;

    private void Awake() { Instance = this; }

    /// <summary>The ship takes off 5 s after the lever is pulled to leave; in orbit the host saves.</summary>
    private void Update()
    {
        if (!shipIsLeaving || Time.time < leftAt) return;
        shipIsLeaving = false;
        shipHasLanded = false;
        inShipPhase = true;
        GameNetworkManager.Instance.SaveGame();
    }

    /// <summary>The lever, pulled on a moon: the ship leaves.</summary>
    public void ShipLeave()
    {
        if (!shipHasLanded || shipIsLeaving) return;
        shipIsLeaving = true;
        leftAt = Time.time + 5f;
    }

    /// <summary>Unlocks the furniture and puts it in the ship; the new balance is the group's.</summary>
    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCredits)
    {
        var unlockable = unlockablesList.unlockables[unlockableID];
        unlockable.hasBeenUnlockedByPlayer = true;
        if (unlockable.spawnPrefab) SpawnBesideShip(unlockable.prefabObject);
        var terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits = newGroupCredits;
    }

    /// <summary>The moon's scrap: name, weight, two-handed, value and where it lies from the ship.</summary>
    public static readonly (string name, float weight, bool twoHanded, int value, Vector3 offset)[] MoonScrap =
    {
        ("Bell", 1.1f, false, 40, new Vector3(6f, 0f, 8f)),
        ("Metal sheet", 1.3f, false, 25, new Vector3(-7f, 0f, 9f)),
        ("Axle", 1.5f, true, 60, new Vector3(9f, 0f, -8f)),
    };
    readonly List<GrabbableObject> moonScrap = new List<GrabbableObject>();
    /// <summary>The moon's facility: its main entrance outside, 15 m ahead of the ship, leads to the
    /// inside entrance at FacilityInside; a closed door stands 8 m into the building and a closed
    /// steel door 8 m to the right of the way in.</summary>
    public static readonly Vector3 FacilityInside = new Vector3(100f, 0f, 100f);
    EntranceTeleport mainEntrance;

    void BuildFacility(Vector3 ship)
    {
        mainEntrance = Entrance(ship + new Vector3(0f, 0f, 15f), 180f, true);
        Entrance(ship + FacilityInside, 0f, false);
        var door = new GameObject("Door");
        door.transform.position = ship + FacilityInside + new Vector3(0f, 1.2f, 8f);
        door.AddComponent<BoxCollider>().size = new Vector3(1.4f, 2.4f, 0.15f);
        var obstacle = door.AddComponent<NavMeshObstacle>();
        obstacle.shape = NavMeshObstacleShape.Box;
        obstacle.size = new Vector3(1.4f, 2.4f, 0.15f);
        door.AddComponent<DoorLock>().navMeshObstacle = obstacle;
        var steel = new GameObject("BigDoor");
        steel.transform.position = ship + FacilityInside + new Vector3(8f, 1.5f, 1.2f);
        steel.AddComponent<BoxCollider>().size = new Vector3(0.3f, 3f, 3f);
        steel.AddComponent<TerminalAccessibleObject>().isBigDoor = true;
    }

    static EntranceTeleport Entrance(Vector3 at, float yaw, bool outside)
    {
        var go = new GameObject(outside ? "EntranceTeleportA" : "EntranceTeleportA(Inside)");
        go.transform.position = at;
        go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        var entrance = go.AddComponent<EntranceTeleport>();
        entrance.isEntranceToBuilding = outside;
        entrance.entrancePoint = go.transform;
        var trigger = go.AddComponent<InteractTrigger>();
        trigger.interactable = true;
        trigger.onInteract.AddListener(_ => entrance.TeleportPlayer());
        return entrance;
    }

    /// <summary>The lever: the ship lands on a moon with its facility and its scrap lying about (what
    /// was left on the last moon is gone), and the items ordered at the terminal are delivered beside it.</summary>
    public void StartGame()
    {
        inShipPhase = false;
        shipHasLanded = true;
        foreach (var left in moonScrap) if (left != null && !left.isHeld && !left.isInShipRoom) Destroy(left.gameObject);
        moonScrap.Clear();
        Vector3 ship = elevatorTransform != null ? elevatorTransform.position : Vector3.zero;
        if (mainEntrance == null) BuildFacility(ship);
        foreach (var (name, weight, twoHanded, value, offset) in MoonScrap)
        {
            var props = ScriptableObject.CreateInstance<Item>();
            props.itemName = name; props.isScrap = true; props.weight = weight; props.twoHanded = twoHanded;
            var go = new GameObject(name);
            go.transform.position = ship + offset;
            var scrap = go.AddComponent<GrabbableObject>();
            scrap.itemProperties = props; scrap.grabbable = true; scrap.scrapValue = value;
            go.AddComponent<NetworkObject>().Spawn();
            moonScrap.Add(scrap);
        }
        var terminal = Object.FindObjectOfType<Terminal>();
        if (terminal == null) return;
        foreach (int index in terminal.orderedItemsFromTerminal) SpawnBesideShip(terminal.buyableItemsList[index].spawnPrefab);
        terminal.orderedItemsFromTerminal.Clear();
    }

    private void SpawnBesideShip(GameObject prefab)
    {
        var spawned = Object.Instantiate(prefab);
        spawned.transform.position = elevatorTransform != null ? elevatorTransform.position : Vector3.zero;
        spawned.SetActive(true);
        spawned.GetComponent<NetworkObject>()?.Spawn();
    }

    /// <summary>After a lost game: the bought furniture is taken away.</summary>
    public void ResetShip()
    {
        foreach (var unlockable in unlockablesList.unlockables) unlockable.hasBeenUnlockedByPlayer = false;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; set; }
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";

    private void Awake() { Instance = this; }

    private void Update() { }

    /// <summary>The host's own save data is not modelled; plug-ins hook the moment of saving.</summary>
    public void SaveGame() { }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;

    private void Update() { }
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; set; }
}

public class DeleteFileButton : MonoBehaviour
{
    public int fileToDelete;

    /// <summary>Deletes save file fileToDelete + 1 from the game's data folder.</summary>
    public void DeleteFile()
    {
        string path = System.IO.Path.Combine(Application.persistentDataPath, "LCSaveFile" + (fileToDelete + 1));
        if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
    }
}
public class PlaceableShipObject : MonoBehaviour
{
    public AutoParentToShip parentObject;
    public Transform mainTransform;
    public MeshFilter mainMesh;
    public Collider placeObjectCollider;
    public int unlockableID;
}
public class AutoParentToShip : MonoBehaviour { }

namespace DunGen { public class Dungeon : MonoBehaviour { } }
