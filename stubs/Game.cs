// Stand-in for the game's own classes, in the global namespace as the game has them: the game can't
// be had here. The members the plug-in calls, with the plain work it relies on, plus the hooks that
// the example host drives. Methods the plug-in patches are public, not inlined, and keep the
// parameter names its patches bind.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the characters: the same in every run
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // Gives other values than the game's own GetStableHashCode, which uses a different
            // hash, so hashes made here don't match ones taken from the game.
            var hash = (int)2166136261;
            foreach (var c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public static class Game
{
    public static float m_skillGainRate = 1f;
    public static float m_skillReductionRate = 1f;
}

public class Localization
{
    public static Localization instance;

    // language -> token -> text, as added through Jotunn's CustomLocalization
    internal static readonly Dictionary<string, Dictionary<string, string>> Texts = new Dictionary<string, Dictionary<string, string>>();

    string language = "English";

    public string GetSelectedLanguage() => language;

    public void SetLanguage(string name) => language = name;

    // Each $token becomes the selected language's text, else the English one, else [token].
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => Find(language, m.Groups[1].Value) ?? Find("English", m.Groups[1].Value) ?? "[" + m.Groups[1].Value + "]");

    static string Find(string lang, string token) =>
        Texts.TryGetValue(lang, out var texts) && texts.TryGetValue(token, out var s) ? s : null;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public readonly List<GameObject> m_items = new List<GameObject>();
    public readonly Dictionary<string, ItemConfig> m_recipes = new Dictionary<string, ItemConfig>();

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se.name.GetStableHashCode() == nameHash);

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

// The base effect changes nothing; each hook is there to be overridden.
public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public Character m_character;

    internal StatusEffect Copy() => (StatusEffect)MemberwiseClone();

    public virtual void Setup(Character character) => m_character = character;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time >= m_ttl;

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public virtual void ModifyArmorMods(ref float armor) { }
    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyStagger(float baseValue, ref float use) { }
    public virtual void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyStealth(float baseStealth, ref float stealth) { }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
    public virtual void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyTimedBlockBonus(ref float timedBlockBonus) { }
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { }
    public virtual void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
}

public class SEMan
{
    readonly Character m_character;
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) => m_character = character;

    // A copy of the effect in ObjectDB; null where the character has it already (its time reset if asked).
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false)
    {
        var have = m_statusEffects.FirstOrDefault(se => se.name.GetStableHashCode() == nameHash);
        if (have != null)
        {
            if (resetTime) have.m_time = 0f;
            return null;
        }
        var copy = ObjectDB.instance.GetStatusEffect(nameHash)?.Copy();
        if (copy == null) return null;
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        return copy;
    }

    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Any(se => se.name.GetStableHashCode() == nameHash);

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (var se in m_statusEffects) se.ModifySkillLevel(skill, ref level);
    }

    public void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
        foreach (var se in m_statusEffects) se.ModifyRaiseSkill(skill, ref value);
    }

    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToList())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_statusEffects.Remove(se);
        }
    }
}

// Made by the host with new; every character lives on this machine, so each is its own owner.
public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters }

    static readonly List<Character> s_characters = new List<Character>();

    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f, m_maxHealth = 100f;
    public bool m_dead, m_swimming, m_crouching;
    readonly SEMan m_seman;

    public Character()
    {
        m_seman = new SEMan(this);
        s_characters.Add(this);
    }

    public float GetHealthPercentage() => m_health / m_maxHealth;
    public float GetMaxHealth() => m_maxHealth;
    public void Heal(float hp, bool showText = true) => m_health = Math.Min(m_maxHealth, m_health + hp);
    public bool IsDead() => m_dead;
    public bool IsOwner() => true;
    public bool IsSwimming() => m_swimming;
    public bool IsCrouching() => m_crouching;
    public SEMan GetSEMan() => m_seman;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        MessageHud.instance.ShowMessage(type, msg, amount, icon);

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        s_characters.RemoveAll(c => !c);
        characters.AddRange(s_characters.Where(c => Vector3.Distance(c.transform.position, point) <= radius));
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    readonly Inventory m_inventory = new Inventory();

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Skills m_skills;
    public HashSet<string> m_knownBiome = new HashSet<string>();
    public float m_stamina = 100f, m_maxStamina = 100f, m_eitr, m_foodTimer;

    public Player()
    {
        m_faction = Faction.Players;
        m_skills = new Skills(this);
    }

    public void AddStamina(float v) => m_stamina = Math.Min(m_maxStamina, m_stamina + v);
    public float GetMaxStamina() => m_maxStamina;
    public bool HaveEitr(float amount = 0f) => m_eitr >= amount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseEitr(float v) => m_eitr = Math.Max(0f, m_eitr - v);

    // The character's data is m_customData and the skill levels, which the host keeps.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load() { }

    /// <summary>
    /// Save is empty, like Load above; in the game, Save writes the player's state into the save
    /// data and Load reads it back.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        GetSEMan().Update(Time.deltaTime);
        if (GUIManager.IsInputBlocked) return;
        for (var i = 1; i <= 8; i++)
            if (ZInput.GetKeyDown(KeyCode.Alpha0 + i)) UseHotbarItem(i);
    }

    // The index-th item; a consumable is used up: its effect added and one taken off the stack.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        // Takes the index-th item in the order items were added. The game instead takes the item
        // in slot index−1 of the first inventory row, counting empty slots, and uses it through
        // UseItem.
        var items = GetInventory().GetAllItems();
        if (index > items.Count) return;
        var item = items[index - 1];
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return;
        if (item.m_shared.m_consumeStatusEffect)
            GetSEMan().AddStatusEffect(item.m_shared.m_consumeStatusEffect.name.GetStableHashCode(), true);
        if (--item.m_stack <= 0) items.Remove(item);
        GetInventory().Changed();
    }

    // the food's timer
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt) => m_foodTimer += dt;

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        var multiplier = 1f;
        GetSEMan().ModifyRaiseSkill(skill, ref multiplier);
        m_skills.RaiseSkill(skill, value * multiplier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        // Only marks the death and lowers or clears skills; the game's OnDeath also moves the
        // inventory into a tombstone, among other work.
        m_dead = true;
        if (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey("deathskillsreset")) m_skills.Clear();
        else m_skills.OnDeath();
    }

    public void ResetCharacter() => m_skills.Clear();

    // the game would play its level-up effect
    public void OnSkillLevelup(Skills.SkillType skill, float level) => System.Console.WriteLine($"Level-up effect: {skill} {level}");

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        var all = new List<Character>();
        GetCharactersInRange(point, range, all);
        players.AddRange(all.OfType<Player>());
    }
}

public class Skills
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Dodge = 108, Ride = 110,
    }

    public class Skill
    {
        public float m_level, m_accumulator;
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public string m_description;
        public Sprite m_icon;
        public float m_increseStep = 1f;
    }

    public Player m_player;
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public List<SkillDef> m_skills;
    public float m_DeathLowerFactor = 0.25f;

    public Skills(Player player)
    {
        m_player = player;
        m_skills = Enum.GetValues(typeof(SkillType)).Cast<SkillType>().Where(t => t != SkillType.None)
            .Select(t => new SkillDef { m_skill = t, m_description = "$skill_" + t.ToString().ToLowerInvariant() + "_description" })
            .ToList();
    }

    public SkillDef GetSkillDef(SkillType type) => m_skills.FirstOrDefault(d => d.m_skill == type);

    Skill Get(SkillType type)
    {
        if (!m_skillData.TryGetValue(type, out var skill)) m_skillData[type] = skill = new Skill();
        return skill;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSkillLevel(SkillType skillType)
    {
        var level = m_skillData.TryGetValue(skillType, out var skill) ? skill.m_level : 0f;
        m_player.GetSEMan().ModifySkillLevel(skillType, ref level);
        return level;
    }

    // A type with no SkillDef (another plug-in's) steps by 1.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        var skill = Get(skillType);
        // Adds the whole step to the level at once, with no accumulator and no OnSkillLevelup
        // call. In the game a raise feeds the skill's accumulator, and the level goes up by whole
        // levels as it fills, with the level-up effect.
        skill.m_level = Math.Min(100f, skill.m_level + (GetSkillDef(skillType)?.m_increseStep ?? 1f) * factor * Game.m_skillGainRate);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        foreach (var skill in m_skillData.Values) skill.m_level -= skill.m_level * m_DeathLowerFactor * Game.m_skillReductionRate;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Clear() => m_skillData.Clear();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        var skill = Get((SkillType)Enum.Parse(typeof(SkillType), name, true));
        skill.m_level = Math.Min(100f, skill.m_level + value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheatResetSkill(string name) => Get((SkillType)Enum.Parse(typeof(SkillType), name, true)).m_level = 0f;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, Consumable, Ammo }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;

        public class SharedData
        {
            public string m_name = "", m_description = "";
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public StatusEffect m_consumeStatusEffect;
            public Sprite[] m_icons;
        }
    }
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public void AddItem(ItemDrop.ItemData item)
    {
        m_inventory.Add(item);
        Changed();
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    // the game would redraw the inventory here
    public void Changed() { }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public class Attack
{
    public Humanoid m_character;

    // One off the first Ammo stack; the stack leaves the inventory when it is empty.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        var items = m_character.GetInventory().GetAllItems();
        ammoItem = items.FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo);
        if (ammoItem == null) return false;
        if (--ammoItem.m_stack <= 0) items.Remove(ammoItem);
        m_character.GetInventory().Changed();
        return true;
    }
}

public class HitData
{
    public enum DamageType { Blunt, Slash, Pierce, Fire, Frost, Lightning, Poison, Spirit }
    public enum DamageModifier { Normal, Resistant, Weak, Immune }

    public DamageTypes m_damage;
    public float m_backstabBonus = 1f;

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        /// <summary>
        /// Scales only these eight fields. The game's DamageTypes also has general, chop and
        /// pickaxe damage, and its Modify scales those too.
        /// </summary>
        public void Modify(float multiplier)
        {
            m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_fire *= multiplier;
            m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Apply(List<DamageModPair> modifiers)
        {
            foreach (var m in modifiers)
                switch (m.m_type)
                {
                    case DamageType.Blunt: m_blunt = m.m_modifier; break;
                    case DamageType.Slash: m_slash = m.m_modifier; break;
                    case DamageType.Pierce: m_pierce = m.m_modifier; break;
                    case DamageType.Fire: m_fire = m.m_modifier; break;
                    case DamageType.Frost: m_frost = m.m_modifier; break;
                    case DamageType.Lightning: m_lightning = m.m_modifier; break;
                    case DamageType.Poison: m_poison = m.m_modifier; break;
                    case DamageType.Spirit: m_spirit = m.m_modifier; break;
                }
        }
    }
}

public static class BaseAI
{
    /// <summary>
    /// Here any two characters of different factions are enemies; the game's check adds exceptions,
    /// such as tamed creatures siding with players.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) => a.m_faction != b.m_faction;
}

public static class ZInput
{
    // host hook: the keys held, and those pressed, this frame
    public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
    public static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
    public static Vector2 pointerPosition;

    public static bool GetKey(KeyCode key, bool logWarning = true) => Held.Contains(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Down.Contains(key);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public void EitrBarEmptyFlash() => System.Console.WriteLine("Hud: the eitr bar flashes");
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public readonly List<string> m_shown = new List<string>();

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        m_shown.Add(text);
        System.Console.WriteLine($"[{type}] {text}");
    }
}

public class Console : MonoBehaviour
{
    public static Console instance;
    public static bool s_visible;   // host hook
    public readonly List<string> m_lines = new List<string>();
    bool m_cheat;

    public static bool IsVisible() => s_visible;

    public void Print(string text)
    {
        m_lines.Add(text);
        System.Console.WriteLine(text);
    }

    // The game's commands used here, and those added through Jotunn; a cheat only after devcommands.
    public void TryRunCommand(string line)
    {
        var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        var args = words.Skip(1).ToArray();
        var name = words[0].ToLowerInvariant();
        if (name == "devcommands")
        {
            m_cheat = !m_cheat;
            Print("Dev commands: " + m_cheat);
            return;
        }
        CommandManager.Instance.Commands.TryGetValue(name, out var command);
        var game = new[] { "raiseskill", "resetskill", "resetcharacter", "setkey" }.Contains(name);
        if (command == null && !game) { Print("Unknown command " + name); return; }
        if ((game || command.IsCheat) && !m_cheat) { Print("Only with devcommands: " + name); return; }
        if (command != null) { command.Run(args); return; }

        var player = Player.m_localPlayer;
        if (name == "setkey") ZoneSystem.instance?.SetGlobalKey(args[0]);
        else if (!player) Print("No local player.");
        else if (name == "raiseskill") player.m_skills.CheatRaiseSkill(args[0], float.Parse(args[1], CultureInfo.InvariantCulture));
        else if (name == "resetskill") player.m_skills.CheatResetSkill(args[0]);
        else player.ResetCharacter();
    }
}

public class TextInput : MonoBehaviour
{
    public static bool s_visible;   // host hook
    public static bool IsVisible() => s_visible;
}

public class Menu : MonoBehaviour
{
    public static bool s_visible;   // host hook
    public static bool IsVisible() => s_visible;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public static bool s_visible;   // host hook
    public static bool IsVisible() => s_visible;

    public void Hide() => s_visible = false;

    // The inventory's Skills button.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnOpenSkills() => System.Console.WriteLine("The game's skills panel opens");
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;   // host hook
    public bool HasFocus() => m_hasFocus;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public List<string> GetGlobalKeys() => m_globalKeys.ToList();
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
}

// Stands for the game's prefab table: a prefab of each name asked for.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    /// <summary>
    /// Always returns a new object, even for a name the game has no prefab for. The game looks the
    /// name up in its table and gives null when it is missing.
    /// </summary>
    public GameObject GetPrefab(string name) => new GameObject(name);
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled;
        public bool m_attach;
    }

    // the game would spawn each effect here
    public void Create(Vector3 basePos, Quaternion baseRot, Transform baseParent)
    {
        // Only prints each enabled prefab's name and returns nothing; the game's Create
        // instantiates the effects and returns them as an array.
        foreach (var e in m_effectPrefabs.Where(e => e.m_enabled)) System.Console.WriteLine("Effect " + e.m_prefab.name);
    }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
}
