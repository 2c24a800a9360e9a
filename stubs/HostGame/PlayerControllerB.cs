// Stand-in for the host game's player controller (the host game is not available here).
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour { }
}
