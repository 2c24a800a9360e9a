// Stand-in for the Input System's own assembly name (Unity.InputSystem): the devices live in the
// Unity stand-in (stubs/UnityEngine/InputSystem.cs) and are forwarded from here, so a lookup by
// "UnityEngine.InputSystem.Keyboard, Unity.InputSystem" finds them in the caller's own load context.
using System.Runtime.CompilerServices;

[assembly: TypeForwardedTo(typeof(UnityEngine.InputSystem.Keyboard))]
[assembly: TypeForwardedTo(typeof(UnityEngine.InputSystem.Mouse))]
