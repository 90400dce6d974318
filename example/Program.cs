// The example host: plays the game's part (over the stand-in in stubs/) so that the plug-in runs
// here from its real start, Plugin.Awake. Each line of standard input is one action followed by one
// frame; the character file holds the character's data and skill levels.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using SkillDrasil;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Host
{
    /// <summary>
    /// Length of one simulated frame: Start sets Time.deltaTime to it, Frame adds it to Time.time,
    /// and wait turns seconds into a count of frames with it.
    /// </summary>
    public const float FrameSeconds = 0.1f;
    /// <summary>
    /// Holds tab-separated lines with three fields each. A line whose first field is "data" gives a
    /// custom-data key and its value; any other first field gives a skill name and level. Play
    /// reads the file and Quit writes it.
    /// </summary>
    public static string CharacterFile = "character.txt";
    static Plugin plugin;
    /// <summary>
    /// Update is not public, so reflection looks it up once, and Frame invokes it on the plug-in
    /// every frame.
    /// </summary>
    static readonly MethodInfo pluginUpdate = typeof(Plugin).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Kept across actions, so Point fires PointerExit and PointerEnter only when the pointer moves
    /// to a different element.
    /// </summary>
    static GameObject pointer;   // the element under the pointer

    public static void Main(string[] args)
    {
        Start(args.Length > 0 ? args[0] : CharacterFile);
        string line;
        // Runs until input ends or Do returns false for quit; Quit then saves the player, if there
        // is one.
        while ((line = System.Console.ReadLine()) != null && Do(line)) { }
        Quit();
    }

    public static void Start(string characterFile)
    {
        CharacterFile = characterFile;
        // The game's singletons are made before AddComponent starts the plug-in, so they already
        // exist when it starts.
        Time.deltaTime = FrameSeconds;
        Localization.instance = new Localization();
        ObjectDB.instance = new ObjectDB();
        MessageHud.instance = new MessageHud();
        global::Console.instance = new global::Console();
        plugin = new GameObject("BepInEx").AddComponent<Plugin>();
        PrefabManager.VanillaPrefabsAvailable();
        Menu();
    }

    // the main menu, with a new GUI and no player
    public static void Menu()
    {
        // Destroys any player from an earlier play, so the menu has no local player, and replaces
        // the GUI with a new one.
        if (Player.m_localPlayer) UnityEngine.Object.Destroy(Player.m_localPlayer);
        Player.m_localPlayer = null;
        FejdStartup.instance = new FejdStartup();
        GUIManager.NewCustomGUI();
    }

    // One action, then one frame; false for quit.
    public static bool Do(string line)
    {
        // Splits on the first space only: words[0] is the action and arg is the rest, empty when
        // there is none. args splits the rest again, so "skill Swords 5" gives args [Swords, 5].
        var words = line.Trim().Split(' ', 2);
        var arg = words.Length > 1 ? words[1] : "";
        var args = arg.Split(' ');
        var player = Player.m_localPlayer;
        switch (words[0])
        {
            case "quit": return false;
            case "play": Play(); break;
            case "key":
                // Takes KeyCode names joined by +, such as "LeftControl+K". All of them are held
                // and pressed for the one Frame that follows, because Frame clears both sets
                // afterwards.
                foreach (var key in args[0].Split('+').Select(Enum.Parse<KeyCode>)) ZInput.Held.Add(key);
                ZInput.Down.UnionWith(ZInput.Held);
                break;
            case "click": Point(arg, true); break;
            case "hover": Point(arg, false); break;
            case "screen": System.Console.Write(Screen()); break;
            case "wait":
                // Every action already ends with one Frame, so this loop runs one fewer. "wait 1"
                // gives round(1 / 0.1) = 10 frames: 9 here and 1 after. "wait 0.1" gives only the
                // trailing frame.
                for (var n = (int)Math.Round(Number(arg) / FrameSeconds); n > 1; n--) Frame();
                break;
            // Needs a player, so "play" must come first. It goes through Player.RaiseSkill, so
            // status effects can scale the amount.
            case "skill": player.RaiseSkill(Enum.Parse<Skills.SkillType>(args[0]), Number(args[1])); break;
            case "die": Die(); break;
            case "biome": player.m_knownBiome.Add(arg); break;
            case "give":
                var drop = ObjectDB.instance.GetItemPrefab(args[0]).GetComponent<ItemDrop>();
                // The new item shares the prefab's SharedData; only the stack is its own, 1 unless
                // a count is given.
                player.GetInventory().AddItem(new ItemDrop.ItemData
                    { m_shared = drop.m_itemData.m_shared, m_stack = args.Length > 1 ? int.Parse(args[1]) : 1 });
                break;
            case "enemy":
                // With no count, one enemy is made. Each is a plain Character, so of the
                // ForestMonsters faction, placed 2 units along x from the player.
                for (var n = args[0] == "" ? 1 : int.Parse(args[0]); n > 0; n--)
                    new Character().transform.position = new Vector3(player.transform.position.x + 2f, 0f, 0f);
                break;
            case "language": Localization.instance.SetLanguage(arg); break;
            case "skills":
                // Sets the visible flag first, so code that checks InventoryGui.IsVisible sees the
                // inventory open while OnOpenSkills runs.
                InventoryGui.s_visible = true;
                InventoryGui.instance.OnOpenSkills();
                break;
            // Any other word runs as a console command, for example devcommands or a command added
            // through Jotunn.
            default: global::Console.instance.TryRunCommand(line); break;
        }
        Frame();
        return true;
    }

    /// <summary>
    /// Uses the invariant culture, so "0.5" parses the same on every machine.
    /// </summary>
    static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    // Time advances; the plug-in's Update and the local player's run, as the engine calls them.
    public static void Frame()
    {
        Time.time += FrameSeconds;
        pluginUpdate.Invoke(plugin, null);
        if (Player.m_localPlayer) Player.m_localPlayer.Update();
        // Input is cleared only after the updates, so each key from "key" is seen by exactly one
        // Update.
        ZInput.Held.Clear();
        ZInput.Down.Clear();
    }

    // Leaves the menu for the world: a new scene, and the character from its file.
    static void Play()
    {
        if (FejdStartup.instance) UnityEngine.Object.Destroy(FejdStartup.instance);
        FejdStartup.instance = null;
        GUIManager.NewCustomGUI();
        Hud.instance = new Hud();
        ZoneSystem.instance = new ZoneSystem();
        ZNetScene.instance = new ZNetScene();
        InventoryGui.instance = new InventoryGui();
        Chat.instance = new Chat();
        var fresh = new Player();
        // A missing file starts a character with no data and no skills. Lines without exactly
        // three tab-separated fields are skipped.
        var lines = File.Exists(CharacterFile) ? File.ReadAllLines(CharacterFile) : new string[0];
        foreach (var f in lines.Select(l => l.Split('\t')).Where(f => f.Length == 3))
        {
            if (f[0] == "data") fresh.m_customData[f[1]] = f[2];
            else fresh.m_skills.m_skillData[Enum.Parse<Skills.SkillType>(f[1])] = new Skills.Skill { m_level = Number(f[2]) };
        }
        Spawn(fresh);
    }

    static void Spawn(Player fresh)
    {
        // Load and OnSpawned run only after the new player is made local, so code hooked on them
        // finds it in Player.m_localPlayer.
        if (Player.m_localPlayer) UnityEngine.Object.Destroy(Player.m_localPlayer);
        Player.m_localPlayer = fresh;
        fresh.Load();
        fresh.OnSpawned();
    }

    // Death, then a new body with the data the old one saved.
    static void Die()
    {
        var dead = Player.m_localPlayer;
        dead.OnDeath();
        // Save runs before the copy, so whatever it puts in m_customData carries over. The biome
        // set and each Skill object are shared, not copied, so the levels OnDeath lowered pass to
        // the new body.
        dead.Save();
        var fresh = new Player { m_customData = new Dictionary<string, string>(dead.m_customData), m_knownBiome = dead.m_knownBiome };
        foreach (var kv in dead.m_skills.m_skillData) fresh.m_skills.m_skillData[kv.Key] = kv.Value;
        Spawn(fresh);
    }

    public static void Quit()
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        player.Save();
        // Written after Save, so the file holds what Save left in m_customData. Levels use the
        // invariant culture, so Play can parse them back.
        File.WriteAllLines(CharacterFile, player.m_customData.Select(kv => $"data\t{kv.Key}\t{kv.Value}")
            .Concat(player.m_skills.m_skillData.Select(kv => $"skill\t{kv.Key}\t{kv.Value.m_level.ToString(CultureInfo.InvariantCulture)}")));
    }

    // The active texts on the GUI in hierarchy order, a line each; buttons in [ ], [x ] when not interactable.
    public static string Screen()
    {
        var sb = new StringBuilder();
        foreach (var (text, button) in Shown(GUIManager.CustomGUIFront.transform))
            sb.AppendLine(button == null ? Plain(text.text) : (button.interactable ? "[" : "[x ") + Plain(text.text) + "]");
        return sb.ToString();
    }

    static IEnumerable<(Text text, Button button)> Shown(Transform t)
    {
        // An inactive object hides its whole subtree. Only activeSelf is checked, at each level as
        // the walk goes down.
        if (!t.gameObject.activeSelf) yield break;
        var button = t.GetComponent<Button>();
        var text = t.GetComponent<Text>();
        // A button yields its first Text below it and its children are not walked, so the label
        // appears once, as the button.
        if (button)
        {
            yield return (t.GetComponentInChildren<Text>(), button);
            yield break;
        }
        if (text && text.text != "") yield return (text, null);
        for (var i = 0; i < t.childCount; i++)
            foreach (var shown in Shown(t.GetChild(i))) yield return shown;
    }

    /// <summary>
    /// Removes everything from &lt; to &gt;, so "&lt;b&gt;Run&lt;/b&gt;" becomes "Run".
    /// </summary>
    static string Plain(string rich) => Regex.Replace(rich, "<[^>]+>", "");

    // The pointer onto the first shown element whose text starts so; a click then presses it.
    static void Point(string start, bool click)
    {
        // Returns the first match in hierarchy order whose plain text starts with the given words.
        var shown = Shown(GUIManager.CustomGUIFront.transform).FirstOrDefault(s => Plain(s.text.text).StartsWith(start));
        if (shown.text == null)
        {
            System.Console.WriteLine("Nothing shown starts with " + start);
            return;
        }
        var target = shown.text.transform;
        while (target.parent != null && !target.GetComponent<Button>() && !target.GetComponent<EventTrigger>()) target = target.parent;
        if (target.gameObject != pointer)
        {
            Fire(pointer, EventTriggerType.PointerExit);
            pointer = target.gameObject;
            Fire(pointer, EventTriggerType.PointerEnter);
        }
        if (!click) return;
        // A non-interactable button ignores the click. An element with no button gets PointerClick
        // through its EventTrigger instead.
        if (shown.button) { if (shown.button.interactable) shown.button.onClick.Invoke(); }
        else Fire(pointer, EventTriggerType.PointerClick);
    }

    static void Fire(GameObject go, EventTriggerType type)
    {
        var trigger = go ? go.GetComponent<EventTrigger>() : null;
        if (!trigger) return;
        // ToList copies the matching entries first, so a callback that changes the trigger list
        // doesn't disturb the loop.
        foreach (var entry in trigger.triggers.Where(e => e.eventID == type).ToList()) entry.callback.Invoke(new BaseEventData());
    }
}
