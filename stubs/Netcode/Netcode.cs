// Stand-in for Unity Netcode for GameObjects (Unity.Netcode), which is not available here.
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour { }
    public class NetworkObject : MonoBehaviour { }
    public class NetworkManager : MonoBehaviour { }
}
namespace Unity.Netcode
{
    public struct FastBufferWriter { }
    public struct FastBufferReader { }
}
namespace Unity.Collections { public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 } }
