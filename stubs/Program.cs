// Stand-in for the BepInEx loader inside the game's player: the host driver. It makes the BepInEx
// root, loads the plug-in assembly, creates its component as the chainloader does, loads
// "MainMenu", then runs frames and reads typed commands from stdin (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Stubs
{
    public static class Host
    {
        public static Assembly Plugin { get; private set; }
        public static TextWriter Out = Console.Out;

        public static int Main(string[] args)
        {
            string root = "bepinex-run", dll = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                else dll = args[i];
            }
            if (dll == null) { Console.Error.WriteLine("usage: Stubs [--root DIR] path/to/BelmeNia.dll"); return 2; }
            Start(root, dll);
            string line;
            // Frames advance only when a command asks for them, so the game stands still between
            // typed lines, unlike the player, which runs frames without pause.
            while (!Engine.QuitRequested && (line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit") break;
                Command(line);
            }
            Quit();
            return 0;
        }

        /// <summary>Sets up the root folders and game, loads the plug-in and the main menu.</summary>
        public static void Start(string root, string dllPath)
        {
            root = Path.GetFullPath(root);
            Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            Application.persistentDataPath = Path.Combine(root, "persistent");
            Directory.CreateDirectory(Paths.BepInExRootPath);
            Directory.CreateDirectory(Application.persistentDataPath);
            StandInWorld.Register();
            Plugin = Assembly.LoadFrom(Path.GetFullPath(dllPath));
            Chainloader.LoadPlugins(Plugin);
            SceneManager.LoadScene("MainMenu");
            Frames(2);
        }

        public static void Quit()
        {
            Engine.Quit();
            Out.WriteLine("quit");
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n && !Engine.QuitRequested; i++) Engine.RunFrame();
        }

        static bool Running => (bool)(Plugin.GetType("BelmeNia.BenchRunner")?.GetProperty("Running", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(null) ?? false);

        /// <summary>Runs frames until a benchmark that is running (or starts within 10 s) has ended.</summary>
        public static void WaitRun()
        {
            for (int i = 0; i < 600 && !Running && !Engine.QuitRequested; i++) Engine.RunFrame();
            while (Running && !Engine.QuitRequested) Engine.RunFrame();
            Frames(3);
        }

        public static void Command(string line)
        {
            line = line.Trim();
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (cmd)
            {
                case "": break;
                case "frames": Frames(int.TryParse(arg, out int n) ? n : 1); break;
                case "key":
                    if (Enum.TryParse(arg, true, out Key key)) { Keyboard.Press(key); Frames(2); }
                    else Out.WriteLine("unknown key " + arg);
                    break;
                case "click": Click(arg); break;
                case "type": Type(arg); break;
                case "paste": GUIUtility.systemCopyBuffer = arg; break;
                case "clipboard": Out.WriteLine(GUIUtility.systemCopyBuffer); break;
                case "show": Show(); break;
                case "wait-run": WaitRun(); break;
                default: Out.WriteLine("unknown command " + cmd); break;
            }
        }

        static IEnumerable<Canvas> ActiveCanvases() =>
            UnityEngine.Object.FindObjectsOfType<Canvas>().Where(c => c.rootCanvas == c).OrderByDescending(c => c.sortingOrder);

        static string Text(Button b) => string.Join(" ", b.GetComponentsInChildren<TMP_Text>().Select(t => t.text).Where(t => t.Length > 0));

        static string Plain(string s) => System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^>]*>", "");

        /// <summary>Clicks the visible button whose label contains the text, preferring an exact label, on the topmost canvas.</summary>
        public static bool Click(string text)
        {
            var buttons = ActiveCanvases().SelectMany(c => c.GetComponentsInChildren<Button>()).Where(b => b.interactable).ToList();
            var hit = buttons.FirstOrDefault(b => string.Equals(Plain(Text(b)).Trim(), text, StringComparison.OrdinalIgnoreCase))
                      ?? buttons.FirstOrDefault(b => Plain(Text(b)).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
            if (hit == null) { Out.WriteLine("no button: " + text); return false; }
            // This calls onClick directly instead of sending a pointer click through the event
            // system. A button covered by another element is still clicked here, where in the
            // player it would not be hit.
            hit.onClick.Invoke();
            Frames(2);
            return true;
        }

        public static bool Type(string text)
        {
            var fields = ActiveCanvases().SelectMany(c => c.GetComponentsInChildren<TMP_InputField>()).ToList();
            var field = fields.FirstOrDefault(f => f.isFocused) ?? (fields.Count == 1 ? fields[0] : null);
            if (field == null) { Out.WriteLine("no input field"); return false; }
            field.TypeText(text);
            Frames(2);
            return true;
        }

        /// <summary>Prints the visible texts of every active canvas, top to bottom; buttons in [brackets].</summary>
        public static string Show()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var canvas in ActiveCanvases())
            {
                sb.AppendLine($"== {canvas.gameObject.name} ==");
                var items = new List<(float y, float x, string text)>();
                foreach (var b in canvas.GetComponentsInChildren<Button>())
                {
                    var r = ((RectTransform)b.transform).WorldRect;
                    items.Add((r.yMax, r.xMin, "[" + Plain(Text(b)) + "]"));
                }
                foreach (var t in canvas.GetComponentsInChildren<TMP_Text>())
                {
                    if (t.text.Length == 0 || t.GetComponentInParent<Button>() != null) continue;
                    var r = t.rectTransform.WorldRect;
                    items.Add((r.yMax, r.xMin, Plain(t.text)));
                }
                foreach (var row in items.OrderByDescending(i => Math.Round(i.y)).ThenBy(i => i.x)) sb.AppendLine(row.text);
            }
            Out.Write(sb.ToString());
            return sb.ToString();
        }
    }
}
