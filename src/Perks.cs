/*
 * Defines the mod's perk effects and the rune that resets them. Register creates three status
 * effects and registers them: a perk carrier, a severed marker and a one-second forgetting effect.
 * It then waits for vanilla prefabs before building the rune, whose consumption applies the
 * forgetting effect. SE_Perks overrides the status effect hooks and scales most bonuses through
 * the configured perk strength, reading ranks from Tree each time a hook fires. SE_Forget triggers
 * a respec, and PerkPatches adds three perks through Harmony patches on game methods instead of
 * status effect hooks.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace SkillDrasil;

internal static class Perks
{
    /// <summary>
    /// Hashes of the same strings given as the carrier and severed effect names in Register, so
    /// Tree can add and look up those effects through the status effect manager by hash.
    /// </summary>
    public static readonly int CarrierHash = StringExtensionMethods.GetStableHashCode("SkillDrasil_Perks");
    public static readonly int SeveredHash = StringExtensionMethods.GetStableHashCode("SkillDrasil_Severed");

    private const string RuneName = "SkillDrasil_RuneOfForgetting";

    private static StatusEffect severed;
    private static StatusEffect forget;

    public static void Register()
    {
        var carrier = ScriptableObject.CreateInstance<SE_Perks>();
        carrier.name = "SkillDrasil_Perks";
        carrier.m_name = "SkillDrasil";

        severed = ScriptableObject.CreateInstance<StatusEffect>();
        severed.name = "SkillDrasil_Severed";
        severed.m_name = "$sd_se_severed";

        forget = ScriptableObject.CreateInstance<SE_Forget>();
        forget.name = "SkillDrasil_Forget";
        forget.m_name = "Rune of Forgetting";
        // One second of lifetime is enough because SE_Forget does its work in Setup, when the
        // effect is applied.
        forget.m_ttl = 1;

        severed.m_tooltip = "$sd_se_severed_tip";

        foreach (var se in new[] { carrier, severed, forget })
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));

        // The rune is cloned from a vanilla prefab, so its creation waits for this event.
        PrefabManager.OnVanillaPrefabsAvailable += AddRune;
    }

    private static void AddRune()
    {
        // Unsubscribing first makes AddRune run only once, even if the event fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= AddRune;
        severed.m_icon = Icons.Get("se_severed");

        var config = new ItemConfig
        {
            Name = "$sd_item_rune",
            Description = "$sd_item_rune_desc",
            CraftingStation = CraftingStations.Workbench,
            Icons = new[] { Icons.Get("item_rune") },
        };
        config.AddRequirement("Stone", 10);
        config.AddRequirement("Resin", 10);
        config.AddRequirement("GreydwarfEye", 5);
        // Cloned from the vanilla MeadTasty prefab; setting its consume status effect next makes
        // eating it apply forget, and so run SE_Forget.Setup.
        var rune = new CustomItem(RuneName, "MeadTasty", config);
        rune.ItemDrop.m_itemData.m_shared.m_consumeStatusEffect = forget;
        ItemManager.Instance.AddItem(rune);
    }
}

/// <summary>
/// Sits on the local player for the whole session and applies the perks.
/// </summary>
internal class SE_Perks : StatusEffect
{
    /// <summary>
    /// Resistance to fire, frost and lightning, merged into the player's damage modifiers while
    /// runeward is active.
    /// </summary>
    private static readonly List<HitData.DamageModPair> runeWard = new()
    {
        new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant },
        new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant },
        new HitData.DamageModPair { m_type = HitData.DamageType.Lightning, m_modifier = HitData.DamageModifier.Resistant },
    };

    private static bool On(string id) => Tree.PerkActive(id);
    private static int Rank(string id) => Tree.PerkRank(id);
    /// <summary>
    /// Scaling helpers: with PerkStrength 1, More(0.2) is 1.2 and Less(0.25) is 0.75. Less clamps
    /// at 0, so Less(0.2 * 3) at strength 2 gives 0 instead of -0.2. Flat just multiplies a fixed
    /// bonus by the strength.
    /// </summary>
    public static float More(float pct) => 1 + pct * Plugin.PerkStrength.Value;
    public static float Less(float pct) => Mathf.Max(0, 1 - pct * Plugin.PerkStrength.Value);
    private static float Flat(float amount) => amount * Plugin.PerkStrength.Value;

    private static bool IsMagic(Skills.SkillType s) => s == Skills.SkillType.ElementalMagic || s == Skills.SkillType.BloodMagic;
    private static bool IsRanged(Skills.SkillType s) => s == Skills.SkillType.Bows || s == Skills.SkillType.Crossbows;
    /// <summary>
    /// Skill type of the held weapon, falling back to the enum's default value when the character
    /// is not a Humanoid or holds nothing.
    /// </summary>
    private Skills.SkillType Weapon => (m_character as Humanoid)?.GetCurrentWeapon()?.m_shared.m_skillType ?? default;
    private static bool IsMelee(Skills.SkillType s) => s is Skills.SkillType.Swords or Skills.SkillType.Knives or Skills.SkillType.Clubs or Skills.SkillType.Polearms or Skills.SkillType.Axes or Skills.SkillType.Spears or Skills.SkillType.Unarmed;

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hit)
    {
        // Perks only apply to players. Bonuses stack multiplicatively, so berserkgang plus
        // bearshirt at strength 1 under 30% health gives 1.2 × 1.3 = 1.56.
        if (m_character is not Player p) return;

        if (On("berserkgang") && IsMelee(skill) && p.GetHealthPercentage() < 0.3f) hit.m_damage.Modify(More(0.2f));
        if (On("silentdeath")) hit.m_backstabBonus *= More(0.5f);
        if (On("steadyaim") && IsRanged(skill) && p.IsCrouching()) hit.m_damage.Modify(More(0.15f));
        if (On("arcanesurge") && IsMagic(skill)) hit.m_damage.Modify(More(0.15f));
        // Per-rank bonuses: keeneye rank 3 at strength 1 gives More(0.15) = 1.15.
        if (IsRanged(skill) && Rank("keeneye") > 0) hit.m_damage.Modify(More(0.05f * Rank("keeneye")));
        if (IsMagic(skill) && Rank("galdr") > 0) hit.m_damage.Modify(More(0.05f * Rank("galdr")));
        if (On("bearshirt") && IsMelee(skill)) hit.m_damage.Modify(More(0.3f));

        // Trade-off perks: lonewolf checks ranged and knives before melee, so knives get the
        // bonus. Other melee takes a 0.7 penalty that, unlike the bonus, ignores PerkStrength, and
        // everything else is unchanged. volvasoath likewise multiplies every non-magic hit by a
        // fixed 0.7.
        if (On("lonewolf")) hit.m_damage.Modify(IsRanged(skill) || skill == Skills.SkillType.Knives ? More(0.3f) : IsMelee(skill) ? 0.7f : 1);
        if (On("volvasoath")) hit.m_damage.Modify(IsMagic(skill) ? More(0.3f) : 0.7f);
    }

    public override void OnDamaged(HitData hit, Character attacker)
    {
        // Homesteader's drawback: incoming hits are scaled by a fixed 1.25, not by PerkStrength.
        if (On("homesteader")) hit.ApplyModifier(1.25f);
    }

    public override void ModifyArmorMods(ref float armor)
    {
        // Ironhide adds 3 armor per rank, scaled by strength. Bearshirt's 0.6 multiplier comes
        // after, so it also cuts that bonus: base 20 with rank 2 at strength 1 becomes (20 + 6) ×
        // 0.6 = 15.6.
        armor += Flat(3 * Rank("ironhide"));
        if (On("bearshirt")) armor *= 0.6f;
    }

    public override void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        var s = Weapon;
        // Uses the held weapon's skill because this hook receives no skill. Rank 0 gives Less(0) =
        // 1, so an unlearned perk changes nothing.
        if (IsMelee(s)) staminaUse *= Less(0.1f * Rank("battlefervor"));
        if (s == Skills.SkillType.Pickaxes) staminaUse *= Less(0.15f * Rank("minersgrit"));
    }

    public override void ModifyStagger(float baseValue, ref float use)
    {
        if (On("unshaken")) use *= Less(0.4f);
    }

    public override void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        staminaUse *= Less(0.2f * Rank("shadowstep"));
    }

    public override void ModifyStealth(float baseStealth, ref float stealth)
    {
        if (On("ghost")) stealth *= Less(0.5f);
    }

    public override void ModifyHealthRegen(ref float regenMultiplier)
    {
        // Added to the multiplier rather than multiplied: vigor rank 2 at strength 1 adds 0.3.
        regenMultiplier += Flat(0.15f * Rank("vigor"));
    }

    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        if (On("runeward")) modifiers.Apply(runeWard);
    }

    public override void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        staminaUse *= Less(0.2f * Rank("sealborn"));
    }

    public override void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        staminaUse *= Less(0.1f * Rank("springstep"));
    }

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        // Adds 8% of base speed, scaled by strength, only while not swimming.
        if (On("windrunner") && !character.IsSwimming()) speed += baseSpeed * Flat(0.08f);
    }

    public override void ModifyStaminaRegen(ref float staminaRegen)
    {
        if (On("hardworker")) staminaRegen += Flat(0.15f);
        if (On("endlessroad")) staminaRegen += Flat(0.4f);
    }

    public override void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
        // Quickstudy adds 0.05 per rank and homesteader 0.25, both scaled by strength.
        value += Flat(0.05f * Rank("quickstudy"));
        if (On("homesteader")) value += Flat(0.25f);
    }

    public override void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        if (On("shieldwall")) staminaUse *= Less(0.25f);
    }

    public override void ModifyTimedBlockBonus(ref float timedBlockBonus)
    {
        if (On("riposte")) timedBlockBonus *= More(0.3f);
    }

    public override void ModifyEitrRegen(ref float eitrRegen)
    {
        if (On("eitrwell")) eitrRegen *= More(0.25f);
        if (On("volvasoath")) eitrRegen *= More(0.25f);
    }

    public override void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
    {
        if (On("fleetfoot")) drain *= Less(0.2f);
    }

    public override void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        if (On("secondwind")) staminaUse *= Less(0.25f);
    }

    public override void ModifyFallDamage(float baseDamage, ref float damage)
    {
        if (On("featherfall")) damage *= Less(0.5f);
    }

    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        if (On("deeppockets")) limit += Flat(50);
        if (On("homesteader")) limit += Flat(100);
        // Endlessroad's carry penalty is a fixed 100, unaffected by PerkStrength, so with
        // deeppockets at strength 1 the net change is -50.
        if (On("endlessroad")) limit -= 100;
    }

    public override void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        if (On("buildersease")) staminaUse *= Less(0.3f);
    }
}

internal class SE_Forget : StatusEffect
{
    public override void Setup(Character character)
    {
        base.Setup(character);
        // Only the local player's tree is respecced and messaged; if Local is null, only the
        // message shows.
        if (character != Player.m_localPlayer) return;
        Tree.Local?.Respec();
        character.Message(MessageHud.MessageType.Center, L.T("msg_respec"));
    }
}

[HarmonyPatch]
internal static class PerkPatches
{
    [HarmonyPostfix, HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo))]
    private static void FletchersLuck(Attack __instance, ref bool __result, ref ItemDrop.ItemData ammoItem)
    {
        // Only a successful ammo use by the local player counts, and consumable ammo is never
        // refunded.
        if (!__result || ammoItem == null || __instance.m_character != Player.m_localPlayer) return;
        if (ammoItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) return;
        var inventory = __instance.m_character.GetInventory();

        // Refunds one unit with chance 0.25 × PerkStrength, and only while the stack is still in
        // the inventory; Changed makes the inventory register the altered stack.
        if (!Tree.PerkActive("fletcher") || !inventory.ContainsItem(ammoItem) || UnityEngine.Random.value >= 0.25f * Plugin.PerkStrength.Value) return;
        ammoItem.m_stack++;
        inventory.Changed();
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.UseEitr))]
    private static void FocusedMind(Player __instance, ref float v)
    {
        // This prefix shrinks the eitr cost before the game deducts it: 20% less at strength 1.
        if (__instance == Player.m_localPlayer && Tree.PerkActive("focusedmind")) v *= SE_Perks.Less(0.2f);
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
    private static void Hearthkeeper(Player __instance, ref float dt)
    {
        // Dividing the frame time passed to UpdateFood slows whatever it times: at strength 1, dt
        // / 1.25 means 80% speed.
        if (__instance == Player.m_localPlayer && Tree.PerkActive("hearthkeeper")) dt /= SE_Perks.More(0.25f);
    }
}
