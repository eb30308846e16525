// The host: plays Unity's part for the game on the stand-ins. It gives the engine the game's
// scenes, creates the boot object with the game's SceneLoader, runs frames, and drives the two
// controllers and the head from commands read on standard input (one a line, # for comments):
//   frames N | wait SECONDS | head X Y Z [PITCH YAW ROLL] | ctrl I X Y Z [PITCH YAW ROLL]
//   ctrl I cell X Y Z [PITCH YAW ROLL] | down I trigger|grip|touchpad | up I trigger|grip|touchpad
//   pad I X Y | click PATH | toggle PATH on|off | slide PATH VALUE | type PATH TEXT | look | quit
// A PATH is a hierarchy path ("Root/Child/Button"), or its end; it may be written in double quotes.
// Debug.Log lines, scene loads and sounds are printed by the engine as they happen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;
using NanIndustryVR;

public static class HostProgram
{
    const float FRAME_TIME = 1f / 60;
    static bool quitted;

    public static void Main(string[] args)
    {
        Boot();
        Run(Console.In, Console.Out);
    }

    /* what Unity does at start: the scenes and the boot object; the "Intro" scene loads on the first frame */
    public static void Boot()
    {
        quitted = false;
        GameAssets.RegisterScenes();
        var go = new GameObject("Boot");
        go.SetActive(false);
        var sl = go.AddComponent<SceneLoader>();
        sl.gamePrefabs = GameAssets.CreateGamePrefabs();
        go.SetActive(true);
    }

    /* runs every command of 'input', then quits (OnApplicationQuit) if no 'quit' came */
    public static void Run(TextReader input, TextWriter output)
    {
        string line;
        while (!quitted && (line = input.ReadLine()) != null)
        {
            try
            {
                Execute(line, output);
            }
            catch (Exception e)
            {
                output.WriteLine("error: " + line.Trim() + ": " + e);
            }
        }
        Quit();
    }

    public static void Quit()
    {
        if (quitted)
            return;
        quitted = true;
        StubEngine.Quit();
    }

    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++)
            StubEngine.RunFrame(FRAME_TIME);
    }

    /* runs one command line */
    public static void Execute(string line, TextWriter output)
    {
        line = line.Trim();
        if (line == "" || line.StartsWith("#"))
            return;
        int sp = line.IndexOf(' ');
        string cmd = sp < 0 ? line : line.Substring(0, sp);
        string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
        string[] a = rest.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        switch (cmd)
        {
            case "frames":
                Frames(int.Parse(a[0], CultureInfo.InvariantCulture));
                break;
            case "wait":
                Frames((int)Math.Ceiling(F(a[0]) / FRAME_TIME - 0.001f));
                break;
            case "head":
            {
                Transform head = Baroque.GetHeadTransform();
                head.position = Vec(a, 0);
                if (a.Length >= 6)
                    head.rotation = Rot(a, 3);
                break;
            }
            case "ctrl":
                MoveController(a, output);
                break;
            case "down":
            case "up":
                SetButton(Ctrl(a[0]), a[1], cmd == "down");
                break;
            case "pad":
                Ctrl(a[0]).touchpadPosition = new Vector2(F(a[1]), F(a[2]));
                break;
            case "click":
                Click(Unquote(rest), output);
                break;
            case "toggle":
            {
                var toggle = Find<Toggle>(PathBeforeLast(rest, a), output);
                if (Usable(toggle, output))
                    toggle.isOn = a[a.Length - 1] == "on";
                break;
            }
            case "slide":
            {
                var slider = Find<Slider>(PathBeforeLast(rest, a), output);
                if (Usable(slider, output))
                    slider.value = F(a[a.Length - 1]);
                break;
            }
            case "type":
                Type(rest, output);
                break;
            case "look":
                Look(output);
                break;
            case "quit":
                Quit();
                break;
            default:
                output.WriteLine("unknown command: " + line);
                break;
        }
    }

    /* ---------- controllers ---------- */

    static Controller Ctrl(string index)
    {
        return Baroque.GetControllers()[int.Parse(index, CultureInfo.InvariantCulture)];
    }

    static void SetButton(Controller ctrl, string button, bool pressed)
    {
        switch (button)
        {
            case "trigger": ctrl.triggerPressed = pressed; break;
            case "grip": ctrl.gripPressed = pressed; break;
            case "touchpad": ctrl.touchpadPressed = pressed; break;
            default: throw new ArgumentException("unknown button: " + button);
        }
    }

    /* ctrl I X Y Z [P Y R], or ctrl I cell X Y Z [P Y R]: a cell of the World's grid, whose
       local coordinates are the cell coordinates (World.cs: transform.TransformPoint(pos)), and
       a rotation given in the World's axes */
    static void MoveController(string[] a, TextWriter output)
    {
        Controller ctrl = Ctrl(a[0]);
        if (a[1] == "cell")
        {
            World world = SceneLoader.world;
            if (world == null)
            {
                output.WriteLine("no World");
                return;
            }
            ctrl.position = world.transform.TransformPoint(Vec(a, 2));
            if (a.Length >= 8)
                ctrl.rotation = world.transform.rotation * Rot(a, 5);
        }
        else
        {
            ctrl.position = Vec(a, 1);
            if (a.Length >= 7)
                ctrl.rotation = Rot(a, 4);
        }
    }

    /* ---------- UI ---------- */

    static void Click(string path, TextWriter output)
    {
        var button = FindAll(path).Select(t => t.GetComponent<Button>()).FirstOrDefault(b => b != null);
        if (button == null)
        {
            /* an OnGUI button, clicked by its label during the next frame */
            StubEngine.ClickGuiButton(path);
            return;
        }
        if (!button.Press())
            output.WriteLine("not clickable: " + path);
    }

    static void Type(string rest, TextWriter output)
    {
        /* the path is quoted, or the longest run of first words that names an InputField */
        string path = null, text = "";
        if (rest.StartsWith("\""))
        {
            int end = rest.IndexOf('"', 1);
            path = rest.Substring(1, end - 1);
            text = rest.Substring(end + 1).Trim();
        }
        else
        {
            string[] words = rest.Split(' ');
            for (int n = words.Length; n >= 1 && path == null; n--)
            {
                string p = string.Join(" ", words, 0, n);
                if (FindAll(p).Any(t => t.GetComponent<InputField>() != null))
                {
                    path = p;
                    text = string.Join(" ", words, n, words.Length - n);
                }
            }
        }
        var field = path == null ? null : Find<InputField>(path, output);
        if (field == null)
        {
            if (path == null)
                output.WriteLine("no InputField: " + rest);
            return;
        }
        if (!field.TypeAndEndEdit(text))
            output.WriteLine("not editable: " + path);
    }

    static bool Usable(Selectable s, TextWriter output)
    {
        if (s == null)
            return false;
        bool usable = s.IsActive() && s.IsInteractable();
        if (!usable)
            output.WriteLine("not usable: " + s.name);
        return usable;
    }

    static string Unquote(string s)
    {
        return s.Length >= 2 && s.StartsWith("\"") && s.EndsWith("\"") ? s.Substring(1, s.Length - 2) : s;
    }

    static string PathBeforeLast(string rest, string[] a)
    {
        return Unquote(rest.Substring(0, rest.Length - a[a.Length - 1].Length).Trim());
    }

    /* ---------- the hierarchy ---------- */

    static string PathOf(Transform t)
    {
        return t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
    }

    static IEnumerable<Transform> AllTransforms(Transform t)
    {
        yield return t;
        for (int i = 0; i < t.childCount; i++)
            foreach (var c in AllTransforms(t.GetChild(i)))
                yield return c;
    }

    /* the objects whose path is 'path' or ends with "/path", active ones first */
    static IEnumerable<Transform> FindAll(string path)
    {
        var found = StubEngine.RootObjects().SelectMany(go => AllTransforms(go.transform))
            .Where(t => { var p = PathOf(t); return p == path || p.EndsWith("/" + path); })
            .ToList();
        return found.Where(t => t.gameObject.activeInHierarchy).Concat(found.Where(t => !t.gameObject.activeInHierarchy));
    }

    static T Find<T>(string path, TextWriter output) where T : Component
    {
        var found = FindAll(path).Select(t => t.GetComponent<T>()).FirstOrDefault(c => c != null);
        if (found == null)
            output.WriteLine("no " + typeof(T).Name + ": " + path);
        return found;
    }

    /* ---------- look ---------- */

    static void Look(TextWriter output)
    {
        foreach (GameObject root in StubEngine.RootObjects())
            if (root.activeSelf)
                LookAt(root.transform, 0, output);

        World world = SceneLoader.world;
        if (world != null)
            output.WriteLine("world: position " + V(world.transform.position) + " rotation " +
                V(world.transform.rotation.eulerAngles) + " scale " + V(world.transform.localScale));
        else
            output.WriteLine("world: none");

        ToolSelectionUI tsel = SceneLoader.tsel_ui;
        if (tsel != null)
        {
            var open = tsel.GetComponentsInChildren<GrayTool>().Where(gt => gt.gameObject.activeInHierarchy).ToList();
            if (open.Count > 0)
            {
                output.WriteLine("toolbox:");
                foreach (GrayTool gt in open)
                    output.WriteLine("  " + gt.name + (gt.toolName != null ? " \"" + gt.toolName + "\"" : "") +
                        " at " + V(gt.transform.parent.TransformPoint(gt.tool_xyz)));
            }
        }

        var draws = StubEngine.LastFrameDraws;
        output.WriteLine("draws: " + draws.Count);
        foreach (string d in draws)
            output.WriteLine("  " + d);
    }

    static void LookAt(Transform t, int depth, TextWriter output)
    {
        string s = new string(' ', 2 * depth) + t.name;
        var text = t.GetComponent<Text>();
        if (text != null && !string.IsNullOrEmpty(text.text))
            s += " \"" + text.text.Replace("\n", "\\n") + "\"";
        var button = t.GetComponent<Button>();
        if (button != null)
            s += button.interactable ? " [button]" : " [button, disabled]";
        var toggle = t.GetComponent<Toggle>();
        if (toggle != null)
            s += toggle.isOn ? " [toggle on]" : " [toggle off]";
        var slider = t.GetComponent<Slider>();
        if (slider != null)
            s += " [slider " + slider.value.ToString(CultureInfo.InvariantCulture) + "]";
        var field = t.GetComponent<InputField>();
        if (field != null)
            s += " [field \"" + field.text + "\"]";
        output.WriteLine(s);
        for (int i = 0; i < t.childCount; i++)
        {
            Transform c = t.GetChild(i);
            if (c.gameObject.activeSelf)
                LookAt(c, depth + 1, output);
        }
    }

    /* ---------- numbers ---------- */

    static float F(string s)
    {
        return float.Parse(s, CultureInfo.InvariantCulture);
    }

    static Vector3 Vec(string[] a, int i)
    {
        return new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));
    }

    static Quaternion Rot(string[] a, int i)
    {
        return Quaternion.Euler(F(a[i]), F(a[i + 1]), F(a[i + 2]));
    }

    static string V(Vector3 v)
    {
        return string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", v.x, v.y, v.z);
    }
}
