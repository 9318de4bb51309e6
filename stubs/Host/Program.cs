// The host example: does what BepInEx and Unity's player loop do for the plug-in, and no more.
// It points BepInEx and the game at a game folder, loads the plug-in as the chainloader does, runs
// one frame for each action given on the command line (a key such as F10 or Shift+F8, click:TEXT,
// hover:TEXT, wait:SECONDS; a TEXT that no text shows names an object or a picture, TEXT@N the N-th) and prints the screen as text: the active objects of each canvas, their
// texts, [button] on what a click reaches and [hover] on what reacts to the pointer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host
{
    public static class HostLoop
    {
        private const float FrameSeconds = 1f / 60f;

        /// <summary>Points BepInEx and the game at the folder and loads every plug-in of the assembly.</summary>
        public static void Start(string gameFolder, Assembly plugins)
        {
            Paths.BepInExRootPath = Path.Combine(gameFolder, "BepInEx");
            Utility.SaveData.ApplicationStorageContext.PersistentDataRoot = Path.Combine(gameFolder, "Data");
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
            GameObject manager = new GameObject("BepInEx_Manager");
            foreach (Type type in plugins.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                PluginInfo info = new PluginInfo { Metadata = meta };
                Chainloader.PluginInfos[meta.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            }
        }

        /// <summary>Does one action, then runs a frame.</summary>
        public static void Do(string action)
        {
            int frame = Time.frameCount + 1;
            List<KeyControl> held = new List<KeyControl>();
            if (action.StartsWith("click:")) Click(action.Substring(6));
            else if (action.StartsWith("hover:")) Hover(action.Substring(6));
            else if (action.StartsWith("wait:")) Time.unscaledTime += float.Parse(action.Substring(5), System.Globalization.CultureInfo.InvariantCulture);
            else
            {
                foreach (string part in action.Split('+'))
                {
                    string name = part.Trim();
                    if (name.Equals("ctrl", StringComparison.OrdinalIgnoreCase)) name = "LeftCtrl";
                    else if (name.Equals("shift", StringComparison.OrdinalIgnoreCase)) name = "LeftShift";
                    else if (name.Equals("alt", StringComparison.OrdinalIgnoreCase)) name = "LeftAlt";
                    KeyControl key = Keyboard.current[(Key)Enum.Parse(typeof(Key), name, true)];
                    key.isPressed = true;
                    key.PressedFrame = frame;
                    held.Add(key);
                }
            }
            Frame();
            foreach (KeyControl key in held) key.isPressed = false;
        }

        /// <summary>Calls Update on every live, enabled MonoBehaviour of an active object.</summary>
        public static void Frame()
        {
            Time.frameCount++;
            Time.unscaledTime += FrameSeconds;
            Call("Update");
        }

        /// <summary>What Unity does when the game quits.</summary>
        public static void Quit() => Call("OnApplicationQuit");

        private static void Call(string message)
        {
            foreach (MonoBehaviour b in Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (b == null || !b.enabled) continue;
                MethodInfo m = b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m != null) m.Invoke(b, null);
            }
        }

        private static IEnumerable<GameObject> Shown() =>
            Object.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

        /// <summary>Clicks the text shown: the nearest button over it gets the click.</summary>
        public static void Click(string text) => Nearest<Button>(text).onClick.Invoke();

        /// <summary>Moves the pointer onto the text shown: the nearest object over it that reacts gets it.</summary>
        public static void Hover(string text) => Nearest<IPointerEnterHandler>(text).OnPointerEnter(new PointerEventData());

        // The shown text, or else the shown object or picture of that name, and the nearest T over
        // it; "TEXT@N" takes the N-th of them.
        private static T Nearest<T>(string text) where T : class
        {
            int at = text.LastIndexOf('@'), skip = 0;
            if (at > 0 && int.TryParse(text.Substring(at + 1), out skip)) { text = text.Substring(0, at); skip--; }
            IEnumerable<Transform> texts = Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .Where(t => t.text.Trim() == text.Trim()).Select(t => t.transform);
            IEnumerable<Transform> named = Shown().Where(g => g.name == text || g.GetComponent<Image>() is Image image && image.sprite != null && image.sprite.name == text).Select(g => g.transform);
            T found = texts.Concat(named).Select(Over<T>).Where(f => f != null).Skip(skip).FirstOrDefault();
            return found ?? throw new InvalidOperationException("no " + typeof(T).Name + " over \"" + text + "\"");
        }

        private static T Over<T>(Transform t) where T : class
        {
            for (; t != null; t = t.parent) if (t.GetComponent<T>() is T found) return found;
            return null;
        }

        // A text in quotes, a picture as <sprite>, and a button as [button] beside its text or [its name].
        private static string Describe(Transform t)
        {
            List<string> parts = new List<string>();
            if (t.GetComponent<TMP_Text>() is TMP_Text text && text.text.Trim().Length > 0) parts.Add("\"" + text.text.Trim() + "\"");
            if (t.GetComponent<Image>() is Image image && image.sprite != null) parts.Add("<" + image.sprite.name + ">");
            if (t.GetComponent<Button>() != null) parts.Add(parts.Count > 0 && parts[0][0] == '"' ? "[button]" : "[" + t.name + "]");
            return string.Join(" ", parts);
        }

        /// <summary>The screen as text: each canvas's active objects, with their texts and what reacts.</summary>
        public static string Screen()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Canvas canvas in Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                Print(canvas.transform, 0, sb);
            return sb.ToString();
        }

        private static void Print(Transform t, int depth, StringBuilder sb)
        {
            List<string> parts = new List<string>();
            string own = Describe(t);
            if (own.Length > 0) parts.Add(own);
            if (t.GetComponent<IPointerEnterHandler>() != null) parts.Add("[hover]");
            // Leaves (cells of a row) are written on their parent's line.
            List<Transform> inner = new List<Transform>();
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                if (!child.gameObject.activeSelf) continue;
                if (child.childCount == 0)
                {
                    string leaf = Describe(child);
                    if (leaf.Length > 0) parts.Add(leaf);
                }
                else inner.Add(child);
            }
            if (parts.Count > 0) sb.Append(new string(' ', depth * 2)).Append(t.name).Append(": ").Append(string.Join(" ", parts)).Append('\n');
            foreach (Transform child in inner) Print(child, parts.Count > 0 ? depth + 1 : depth, sb);
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Host GAME_FOLDER [F10 | Shift+F8 | Escape | click:TEXT | hover:TEXT | wait:SECONDS]...");
                return 2;
            }
            HostLoop.Start(Path.GetFullPath(args[0]), Assembly.Load("LwfEconomy"));
            HostLoop.Frame();
            foreach (string action in args.Skip(1))
            {
                Console.WriteLine("> " + action);
                HostLoop.Do(action);
            }
            Console.Write(HostLoop.Screen());
            HostLoop.Quit();
            return 0;
        }
    }
}
