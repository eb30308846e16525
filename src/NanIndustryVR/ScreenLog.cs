/*
 * Catches the first error-level log message from any thread and shows it on screen until the
 * player clears it. Initialize subscribes the threaded log handler and creates a persistent
 * GameObject whose OnGUI draws the message.
 */
using System;
using UnityEngine;

namespace NanIndustryVR {

    public class ScreenLog : MonoBehaviour
    {
        /// <summary>
        /// Written by the threaded log handler and read by OnGUI on the main thread; null means
        /// there is nothing to show.
        /// </summary>
        static volatile string error_message;

        public static void Initialize()
        {
            Application.logMessageReceivedThreaded += HandleLog;
            var go = new GameObject("screen log");
            go.AddComponent<ScreenLog>();
            UnityEngine.Object.DontDestroyOnLoad(go);
        }

        static void HandleLog(string logString, string stackTrace, LogType type)
        {
            // Only Error, Assert and Exception messages get past this check.
            if (type == LogType.Warning || type == LogType.Log)
                return;

            // Known noisy messages are dropped by their prefix.
            if (logString.StartsWith("Screen position out of view frustum (screen pos "))
                return;

            if (logString.StartsWith("Exception: No compatible VR headset detected"))
                return;

            if (logString.StartsWith("FMOD failed to initialize the output device"))
                return;

            if (logString.StartsWith("<RI.Hid> Failed to create device file"))
                return;

            string display_str;
            // Exceptions are shown as is; other types get a prefix, for example "Error: ...".
            if (type == LogType.Exception)
                display_str = logString;
            else
                display_str = $"{type}: {logString}";

            // Only the first message is kept until Clear; later ones are discarded.
            if (error_message == null)
                error_message = display_str;
        }

        void OnGUI()
        {
            // A local copy, so the null check and the display see the same value even if the
            // handler writes concurrently.
            var err = error_message;
            if (err != null)
            {
                GUILayout.Label("Oops... something went wrong.  Please report the error " +
                                "message below (you can use copy-paste):");
                GUILayout.TextArea(err);
                // Resetting to null lets the next error be captured.
                if (GUILayout.Button("Clear"))
                    error_message = null;
            }
        }
    }
}
