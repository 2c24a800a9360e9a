// Stand-in for Unity Netcode for GameObjects (Unity.Netcode), which is not available here.
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour { }
    public class NetworkObject : MonoBehaviour { }
    public class NetworkManager : MonoBehaviour { }
}
