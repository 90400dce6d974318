// Stand-in for Jotunn, the modding library the plug-in is built on: it can't be had here. What the
// plug-in asks of it lands in the stand-in game (ObjectDB, Localization, Console), and its GUI
// builders make plain objects that the example host reads.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "Jotunn";
    }

    public static class Logger { }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness versionStrictness) { }
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        // No server here, so a synced setting is bound like any other.
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue,
            string description, bool synced = true, AcceptableValueBase acceptableValues = null) =>
            config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues));
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name, Description, CraftingStation;
        public Sprite[] Icons;
        public readonly List<(string Item, int Amount)> Requirements = new List<(string, int)>();

        public void AddRequirement(string item, int amount) => Requirements.Add((item, amount));
    }

    public static class CraftingStations
    {
        public const string Workbench = "Workbench";
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public abstract void Run(string[] args);
    }

    public class CustomStatusEffect
    {
        public readonly StatusEffect StatusEffect;
        /// <summary>
        /// fixReference is ignored here; in Jotunn it asks for the effect's mock references to be
        /// replaced with the game's real objects.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) => StatusEffect = statusEffect;
    }

    // An item prefab named so, a consumable like the base mead, holding the config's texts and icons.
    public class CustomItem
    {
        public readonly GameObject ItemPrefab;
        public readonly ItemDrop ItemDrop;
        public readonly ItemConfig Config;

        /// <summary>
        /// basePrefabName is never looked up here, whereas Jotunn clones that prefab, so only the
        /// fields set below exist on the item.
        /// </summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = new GameObject(name);
            ItemDrop = ItemPrefab.AddComponent<ItemDrop>();
            var shared = ItemDrop.m_itemData.m_shared;
            shared.m_name = itemConfig.Name;
            shared.m_description = itemConfig.Description;
            shared.m_icons = itemConfig.Icons;
            shared.m_itemType = global::ItemDrop.ItemData.ItemType.Consumable;
            Config = itemConfig;
        }
    }
}

namespace Jotunn.Managers
{
    public class CustomLocalization
    {
        public void AddTranslation(ref string language, Dictionary<string, string> texts)
        {
            if (!Localization.Texts.TryGetValue(language, out var known)) Localization.Texts[language] = known = new Dictionary<string, string>();
            foreach (var kv in texts) known[kv.Key] = kv.Value;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        readonly CustomLocalization localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => localization;
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public void AddStatusEffect(CustomStatusEffect customStatusEffect) =>
            ObjectDB.instance.m_StatusEffects.Add(customStatusEffect.StatusEffect);

        public void AddItem(CustomItem customItem)
        {
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            ObjectDB.instance.m_recipes[customItem.ItemPrefab.name] = customItem.Config;
        }
    }

    public static class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;

        // host hook: the game's prefabs are loaded
        public static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        internal readonly Dictionary<string, ConsoleCommand> Commands = new Dictionary<string, ConsoleCommand>();
        public void AddConsoleCommand(ConsoleCommand cmd) => Commands[cmd.Name] = cmd;
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        public static GameObject CustomGUIFront { get; private set; }
        public static event Action OnCustomGUIAvailable;
        public static bool IsInputBlocked { get; private set; }

        public Font AveriaSerif = new Font(), AveriaSerifBold = new Font(), NorseBold = new Font();
        public Color ValheimOrange = new Color(1f, 0.63f, 0.24f), ValheimYellow = new Color(1f, 0.82f, 0.3f);

        /// <summary>
        /// Always false in this stub; in Jotunn it is true on a dedicated server.
        /// </summary>
        public static bool IsHeadless() => false;
        public static void BlockInput(bool block) => IsInputBlocked = block;

        // host hook: a new scene, with a new GUI in place of the old one
        public static void NewCustomGUI()
        {
            if (CustomGUIFront) UnityEngine.Object.Destroy(CustomGUIFront);
            CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
            OnCustomGUIAvailable?.Invoke();
        }

        /// <summary>
        /// draggable is ignored here, whereas Jotunn makes the panel draggable when it is set.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height, bool draggable)
        {
            var panel = Place("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            panel.AddComponent<Image>();
            return panel;
        }

        /// <summary>
        /// Font, size, outline, width, height and the size fitter are ignored here; Jotunn applies
        /// them to the text it makes.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = Place("Text", parent, anchorMin, anchorMax, position, width, height);
            var t = go.AddComponent<Text>();
            t.text = text;
            t.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height)
        {
            var button = Place("Button", parent, anchorMin, anchorMax, position, width, height);
            button.AddComponent<Image>();
            button.AddComponent<Button>();
            CreateText(text, button.transform, Vector2.zero, new Vector2(1f, 1f), Vector2.zero, AveriaSerifBold, 16,
                Color.white, true, Color.black, width, height, false);
            return button;
        }

        static GameObject Place(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            return go;
        }
    }
}
