// Stand-in for Unity's immediate-mode GUILayout, written from the game's calls. There is no screen: each
// label or text area prints its text on standard output when it changes, and a button returns true when
// the host named it with StubEngine.ClickGuiButton.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class GUILayout
    {
        internal static string pending_click;
        static List<string> shown = new List<string>(), previous = new List<string>();

        internal static void BeginFrame()
        {
            shown = new List<string>();
        }
        internal static void EndFrame()
        {
            previous = shown;
            pending_click = null;
        }

        static void Show(string kind, string text)
        {
            int i = shown.Count;
            string line = kind + ": " + text;
            shown.Add(line);
            if (i < previous.Count && previous[i] == line) return;
            lock (StubEngine.console_lock) {
                Console.Out.WriteLine("gui " + line);
                Console.Out.Flush();
            }
        }

        public static void Label(string text) { Show("label", text); }
        public static string TextArea(string text) { Show("text", text); return text; }
        public static bool Button(string text)
        {
            Show("button", text);
            if (pending_click == text) {
                pending_click = null;
                return true;
            }
            return false;
        }
    }
}
