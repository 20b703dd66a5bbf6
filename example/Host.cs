// The host's part, as BepInEx and the game do it around the plugin: the game's objects, the
// plugin added as the loader adds it, then one command a line, with 1/60 s frames between them.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Runs the plugin outside the game, driven by text commands. Start sets the config path and builds
/// the objects the plugin looks for: a camera, a chat, a text viewer, two fonts and a menu with an
/// optional Continue button. It adds the plugin last, so anything the plugin does when it is added
/// finds them in place. Run turns each command into a change to the game objects, a key press, or
/// pointer events on a named part of the overlay, then steps the engine one frame or as many as a
/// wait asks for. Show prints the overlay's tree and the input state, and needs Start to have run
/// first for the chat it reads.
/// </summary>
public static class Host
{
    /// <summary>
    /// A wait's seconds are turned into whole frames of this length, rounded: wait 1.1 gives 66
    /// frames, wait 0.9 gives 54 and wait 0.2 gives 12.
    /// </summary>
    private const float FrameTime = 1f / 60f;
    private static Chat _chat;
    /// <summary>
    /// The object the plugin sits on; quit destroys it, and with it the plugin's components.
    /// </summary>
    private static GameObject _loader;

    public static void Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("usage: dotnet run --project example -- GAMEDIR [--no-continue-button]");
            return;
        }
        Start(args[0], !args.Contains("--no-continue-button"));
        string line;
        while ((line = Console.ReadLine()) != null) Run(line);
    }

    public static void Start(string gameDir, bool continueButton)
    {
        // Set before anything else, so the plugin, added at the end, finds GAMEDIR/BepInEx/config
        // already in place.
        Paths.ConfigPath = Path.Combine(gameDir, "BepInEx", "config");
        new GameObject("Main Camera").AddComponent<GameCamera>();
        _chat = new GameObject("Chat").AddComponent<Chat>();
        new GameObject("TextViewer").AddComponent<TextViewer>();
        // The fonts are not kept: as Objects they join the live list when made, so they can be
        // found through Resources.FindObjectsOfTypeAll.
        new Font("AveriaSerifLibre-Regular");
        new Font("AveriaSerifLibre-Bold");
        var menu = new GameObject("Menu", typeof(RectTransform)).AddComponent<Menu>();
        if (continueButton) menu.m_continueButton = ContinueButton(menu.transform);
        _loader = new GameObject("BepInEx_Manager");
        _loader.AddComponent<ValheimNotice.Plugin>();
    }

    // The menu's Continue button: its label, its sound, its translation and its own listener.
    private static Button ContinueButton(Transform menu)
    {
        var go = new GameObject("Continue", typeof(RectTransform));
        go.transform.SetParent(menu, false);
        var button = go.AddComponent<Button>();
        // This listener leaves only a console line, which shows whether a click reached the menu's
        // own button.
        button.onClick.AddListener(() => Console.WriteLine("[Menu] Continue"));
        var sfx = new GameObject("sfx_gui_button");
        sfx.AddComponent<ZSFX>().m_clip = "gui_button";
        go.AddComponent<ButtonSfx>().m_sfxPrefab = sfx;
        go.AddComponent<Localize>();
        var label = new GameObject("Text", typeof(RectTransform));
        label.transform.SetParent(go.transform, false);
        var text = label.AddComponent<TextMeshProUGUI>();
        text.text = "Continuar";
        text.font = new TMP_FontAsset { name = "AveriaSerifLibre-Bold SDF" };
        return button;
    }

    /// <summary>
    /// Searches every live GameObject by name, inactive ones included, and gives null when none
    /// matches. An object passed to Destroy is still found until the end of the frame that removes
    /// it.
    /// </summary>
    public static GameObject Overlay() => Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.name == "ValheimNotice");

    // One command, then the frames it takes.
    public static void Run(string line)
    {
        Console.WriteLine("> " + line);
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A blank line steps no frame at all; words after the second are ignored.
        if (words.Length == 0) return;
        string arg = words.Length > 1 ? words[1] : "";
        // Every other command takes one frame, unknown ones included; wait sets its own count, and
        // wait 0 takes none.
        int frames = 1;
        switch (words[0])
        {
            case "join":
                new GameObject("_GameMain").AddComponent<Game>().SpawnPlayer(true);
                break;
            // When the guard fails, here because no game exists, the command falls through to the
            // default message, and its frame is still stepped.
            case "spawn" when Game.instance:
                Game.instance.SpawnPlayer(arg != "other");
                break;
            case "leave" when Game.instance:
                Object.Destroy(Game.instance.gameObject);
                // Destroy only queues both objects, so they are gone only after this command's
                // frame.
                if (Player.m_localPlayer) Object.Destroy(Player.m_localPlayer.gameObject);
                break;
            case "teleport" when Player.m_localPlayer:
                // Any argument but on, none included, turns it off; the same holds for intro.
                Player.m_localPlayer.m_teleporting = arg == "on";
                break;
            case "intro" when Player.m_localPlayer:
                Player.m_localPlayer.m_intro = arg == "on";
                TextViewer.instance.m_showingIntro = arg == "on";
                break;
            // The invariant culture makes 1.1 read the same on every machine. A missing or
            // unreadable number falls to the default.
            case "wait" when float.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float seconds):
                frames = (int)Math.Round(seconds / FrameTime);
                break;
            // The key counts as down only during the frame stepped right after this command.
            case "key" when Enum.TryParse(arg, out KeyCode key):
                Input.Press(key);
                break;
            // The guard covers all three words: with no overlay, or no part of that name, Find
            // gives null and the command is not understood.
            case "hover" or "unhover" or "click" when Find(arg) is Transform target:
                var e = new PointerEventData();
                if (words[0] == "hover") Send<IPointerEnterHandler>(target, h => h.OnPointerEnter(e));
                if (words[0] == "unhover") Send<IPointerExitHandler>(target, h => h.OnPointerExit(e));
                // hover and unhover send one event each. click sends down, up and click in that
                // order, each to the nearest object up the tree that handles it, and those need
                // not be the same object.
                if (words[0] != "click") break;
                Send<IPointerDownHandler>(target, h => h.OnPointerDown(e));
                Send<IPointerUpHandler>(target, h => h.OnPointerUp(e));
                Send<IPointerClickHandler>(target, h => h.OnPointerClick(e));
                break;
            case "show":
                Show();
                break;
            case "quit":
                Object.Destroy(_loader);
                break;
            default:
                Console.WriteLine($"not understood here: {line}");
                break;
        }
        for (int i = 0; i < frames; i++) Engine.Step(FrameTime);
    }

    public static Transform Find(string name)
    {
        var overlay = Overlay();
        // The overlay itself is searched first, and each object comes before its children. When
        // several parts share a name, the first one found wins.
        return overlay ? overlay.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name) : null;
    }

    // As in Unity's event system, the event goes to the first object up the tree that handles it.
    private static void Send<T>(Transform target, Action<T> call)
    {
        for (var t = target; t != null; t = t.parent)
        {
            // Every handler on the first object that has any gets the call, and the walk stops
            // there; with none all the way to the root, nothing happens.
            var handlers = t.GetComponents<T>();
            foreach (var h in handlers) call(h);
            if (handlers.Length > 0) return;
        }
    }

    private static void Show()
    {
        var overlay = Overlay();
        if (overlay) Print(overlay.transform, "");
        else Console.WriteLine("no overlay");
        string input = Player.m_localPlayer ? Player.m_localPlayer.TakeInput().ToString() : "no player";
        Console.WriteLine($"cursor {Cursor.lockState}, visible {Cursor.visible}; player input {input}; menu visible {Menu.IsVisible()}; chat open {_chat.HasFocus()}");
    }

    private static void Print(Transform t, string indent)
    {
        string line = indent + t.name;
        if (t is RectTransform rt)
        {
            // Equal anchors mean a fixed size placed at a point. Different anchors stretch with
            // the parent, so the insets are printed instead; for example anchors (0,0) and (1,1)
            // print as fills parent.
            line += rt.anchorMin.Equals(rt.anchorMax)
                ? $" size {rt.sizeDelta} pos {rt.anchoredPosition}"
                : $" fills parent, inset {rt.offsetMin} {rt.offsetMax}";
        }
        // Printed only when x is not exactly 1; for example 1.05 prints as scale 1.050.
        if (t.localScale.x != 1f) line += $" scale {t.localScale.x:F3}";
        foreach (var c in t.GetComponents<Behaviour>())
        {
            // The first matching arm wins, so Canvas, RawImage, Text and TMP_Text come before the
            // general Graphic arm that would otherwise catch them. Other behaviours add nothing.
            line += c switch
            {
                Canvas canvas => $" | canvas order {canvas.sortingOrder}",
                RawImage raw => $" | texture {raw.texture.name} {raw.texture.width}x{raw.texture.height}",
                Text text => $" | text \"{text.text}\" {text.font?.name} {text.color}",
                TMP_Text tmp => $" | text \"{tmp.text}\" {tmp.font?.name} {tmp.color}",
                Graphic g => $" | {g.GetType().Name} {g.color}{(g.enabled ? "" : " hidden")}",
                _ => ""
            };
        }
        Console.WriteLine(line);
        for (int i = 0; i < t.childCount; i++) Print(t.GetChild(i), indent + "  ");
    }
}
