// Stand-in for the host game's types (the host game is not available here): the fields and
// methods the plug-in reads and patches, with plain values.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public class Item : ScriptableObject
{
    public string itemName;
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

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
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

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (agent == null) return false;
        return agent.SetDestination(position);
    }
}

public interface IHittable { }

public class DoorLock : NetworkBehaviour { }
public class EntranceTeleport : NetworkBehaviour { }
public class TerminalAccessibleObject : NetworkBehaviour { }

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

public class Terminal : NetworkBehaviour
{
    public TerminalNodesList terminalNodes;
    public int groupCredits;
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
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; set; }
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; set; }
}

public class DeleteFileButton : MonoBehaviour { }
public class PlaceableShipObject : MonoBehaviour { }
public class AutoParentToShip : MonoBehaviour { }

namespace DunGen { public class Dungeon : MonoBehaviour { } }
