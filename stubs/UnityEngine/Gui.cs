// Stand-in for Unity's immediate-mode GUI, screen and legacy input (UnityEngine is not available
// here): nothing is drawn; GUI.Drawn is cleared each frame, to hold the text drawn in it.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8 }
    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class GUI
    {
        /// <summary>Text drawn during the current frame, in drawing order.</summary>
        public static readonly List<string> Drawn = new List<string>();
        internal static void BeginFrame() => Drawn.Clear();
    }

    public static class Input
    {
        internal static void EndFrame() { }
    }
}
