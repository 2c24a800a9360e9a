// Stand-in for the host game's types (the host game is not available here).
using Unity.Netcode;
using UnityEngine;

public class GrabbableObject : NetworkBehaviour
{
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
}
public class DoorLock : NetworkBehaviour { }
public class EnemyAI : NetworkBehaviour { }
public class Terminal : NetworkBehaviour { }
public class TerminalNode : ScriptableObject { }
public class TerminalKeyword : ScriptableObject { }
public class Item : ScriptableObject { }
public class AnimatedObjectTrigger : NetworkBehaviour { }
public class TerminalAccessibleObject : NetworkBehaviour { }
public class InteractTrigger : NetworkBehaviour { }
public class ScanNodeProperties : MonoBehaviour { }
public interface IHittable { }
public class EntranceTeleport : NetworkBehaviour { }
public class StartOfRound : NetworkBehaviour { }
public class GameNetworkManager : MonoBehaviour { }
public class QuickMenuManager : MonoBehaviour { }
public class DeleteFileButton : MonoBehaviour { }
public class PlaceableShipObject : MonoBehaviour { }
public class AutoParentToShip : MonoBehaviour { }
public class UnlockableItem { }
namespace DunGen { public class Dungeon : MonoBehaviour { } }
