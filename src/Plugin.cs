/*
 * Sets up the mod when the game loads it. It binds the progression, balance, client and
 * ability-key settings, runs the registration calls, applies Harmony patches and adds a console
 * command. Each frame it hands off to TreeUI.Tick and Abilities.Tick. On clients with update
 * checks on, a coroutine asks GitHub for the latest release tag and stores a newer one in a static
 * that ShowUpdateNotice reads. The notice is attempted both when the check finishes and when
 * Jotunn reports its custom GUI, so whichever comes last shows it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Logger = Jotunn.Logger;

namespace SkillDrasil
{
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "pritarex.skilldrasil";
        public const string ModName = "SkillDrasil";
        public const string Version = "0.3.2";

        private const string ReleasesApi = "https://api.github.com/repos/PritaRex/SkillDrasil/releases/latest";
        private const string ReleasesPage = "https://github.com/PritaRex/SkillDrasil/releases/latest";

        public static ConfigEntry<float> FirstPointXp;
        public static ConfigEntry<float> CostExponent;
        public static ConfigEntry<float> SeveredSeconds;
        public static ConfigEntry<float> PerkStrength;
        public static ConfigEntry<KeyCode> OpenKey;
        public static ConfigEntry<bool> ShowPointsHint;
        /// <summary>
        /// Holds exactly five entries, one per branch, filled by index in Awake from
        /// TreeDef.BranchNames.
        /// </summary>
        public static readonly ConfigEntry<KeyCode>[] AbilityKeys = new ConfigEntry<KeyCode>[5];
        public static ConfigEntry<KeyCode> AbilityModifier;

        private static ConfigEntry<bool> checkForUpdates;
        /// <summary>
        /// Stays null until a strictly newer tag is found, and ShowUpdateNotice treats null as
        /// nothing to show.
        /// </summary>
        private static string latestRelease; // set from the update-check coroutine, main thread

        public static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            FirstPointXp = Config.BindConfig("Progression", "FirstPointXp", 60f,
                "Branch XP for the first point. Point n costs FirstPointXp * n^CostExponent.");
            CostExponent = Config.BindConfig("Progression", "CostExponent", 1.25f,
                "How steeply point cost grows. 1 = linear, 1.5 = vanilla-like (slow).");
            // migrate the old defaults to the current ones
            if (FirstPointXp.Value == 80f && CostExponent.Value == 1.5f)
            {
                // Resets only when both values still equal the old pair (80 and 1.5); if either
                // one was edited, both are kept as they are.
                FirstPointXp.Value = (float)FirstPointXp.DefaultValue;
                CostExponent.Value = (float)CostExponent.DefaultValue;
            }
            SeveredSeconds = Config.BindConfig("Balance", "SeveredRootsSeconds", 600f,
                "Duration of the Severed Roots debuff after death.");
            // Values outside 0 to 3 are rejected by the acceptable range.
            PerkStrength = Config.BindConfig("Balance", "PerkStrength", 1f,
                "Scales every perk and keystone bonus (drawbacks stay fixed). 0.5 = half as strong, 2 = twice.",
                synced: true, acceptableValues: new AcceptableValueRange<float>(0f, 3f));
            ShowPointsHint = Config.BindConfig("Client", "ShowPointsHint", true,
                "Show a HUD hint while you have unspent points.", synced: false);
            AbilityModifier = Config.BindConfig("Abilities", "Modifier", KeyCode.LeftAlt,
                "Hold this and press an ability key to cast. While held, number keys don't use the hotbar.", synced: false);
            // Default keys step up from Alpha1: branch 0 gets the 1 key and branch 4 gets the 5
            // key. The setting name swaps "ð" for "d" in the branch name.
            for (int i = 0; i < 5; i++)
                AbilityKeys[i] = Config.BindConfig("Abilities", "Key" + TreeDef.BranchNames[i].Replace("ð", "d"),
                    (KeyCode)((int)KeyCode.Alpha1 + i), $"Ability key for the {TreeDef.BranchNames[i]} branch.", synced: false);
            OpenKey = Config.BindConfig("Client", "OpenTreeKey", KeyCode.K, "Key that opens the skill tree.", synced: false);
            checkForUpdates = Config.BindConfig("Client", "CheckForUpdates", true,
                "Check GitHub for a newer release on the main menu.", synced: false);

            L.Register();
            Perks.Register();
            Abilities.Register();
            CommandManager.Instance.AddConsoleCommand(new PointsCommand());
            // Applies every Harmony patch in this assembly, using the mod GUID as the Harmony id.
            new Harmony(Guid).PatchAll();

            // Headless instances, and clients with the check turned off, start neither the GUI
            // handler nor the web request.
            if (!GUIManager.IsHeadless() && checkForUpdates.Value)
            {
                GUIManager.OnCustomGUIAvailable += ShowUpdateNotice;
                StartCoroutine(CheckForUpdate());
            }
        }

        private void Update()
        {
            TreeUI.Tick();
            Abilities.Tick();
        }

        private IEnumerator CheckForUpdate()
        {
            using (var req = UnityWebRequest.Get(ReleasesApi))
            {
                req.SetRequestHeader("User-Agent", ModName);
                // Gives up after 5 seconds. On any failure only a debug line is logged and no
                // notice appears.
                req.timeout = 5;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Log.LogDebug("Update check failed: " + req.error);
                    yield break;
                }
                // Pulls the tag out of the JSON text with a regex instead of parsing it, capturing
                // the quoted value that follows "tag_name".
                var match = System.Text.RegularExpressions.Regex.Match(
                    req.downloadHandler.text, "\"tag_name\"\\s*:\\s*\"([^\"]+)\"");
                // When the tag is missing or not newer than Version according to
                // VersionUtil.IsNewer, latestRelease stays null.
                if (!match.Success || !VersionUtil.IsNewer(match.Groups[1].Value, Version))
                    yield break;
                latestRelease = match.Groups[1].Value;
                Log.LogWarning($"{ModName} {latestRelease} is available (installed {Version}): {ReleasesPage}");
                ShowUpdateNotice();
            }
        }

        private static void ShowUpdateNotice()
        {
            // Shows only on the main menu and once the front GUI exists. Otherwise it returns and
            // relies on the other call to show it later.
            if (latestRelease == null || !FejdStartup.instance || !GUIManager.CustomGUIFront) return;
            // Anchors the button at top centre, 40 units below the edge, 480 by 36 in size.
            var go = GUIManager.Instance.CreateButton(L.T("update", latestRelease),
                GUIManager.CustomGUIFront.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -40f), 480f, 36f);
            // Clicking opens the releases page and removes the button, so it can be dismissed only
            // by following it.
            go.GetComponent<Button>().onClick.AddListener(() =>
            {
                Application.OpenURL(ReleasesPage);
                UnityEngine.Object.Destroy(go);
            });
        }
    }

    internal class PointsCommand : ConsoleCommand
    {
        public override string Name => "skilldrasil_points";
        public override string Help => "Add free SkillDrasil points: skilldrasil_points <n>";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var state = Tree.Local;
            if (state == null) { Console.instance.Print("No local player."); return; }
            // A missing or unparsable argument adds 1, for example "skilldrasil_points abc". Any
            // integer that parses, including a negative one, is added as given.
            int n = args.Length > 0 && int.TryParse(args[0], out var v) ? v : 1;
            state.FreeEarned += n;
            Console.instance.Print($"SkillDrasil: +{n} free points ({state.FreeAvailable} available).");
        }
    }
}
