/*
 * Redirects the vanilla skill system to the skill tree. Player lifecycle patches bind, save, spawn
 * and tick the tree state in Tree. Skills patches replace level lookup, experience gain, death
 * loss and clearing; they leave skills without a tree node, and any case with no tree state, to
 * vanilla. Cheat commands are blocked, and the skills screen opens the tree UI instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn;
using UnityEngine;

namespace SkillDrasil;

[HarmonyPatch]
internal static class SkillPatches
{
    [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.Load))]
    private static void Load(Player __instance) => Tree.Bind(__instance);

    /// <summary>
    /// A prefix, so the serialized tree is already in m_customData when vanilla writes the player
    /// data.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.Save))]
    private static void Save(Player __instance) => Tree.Save(__instance);

    [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static void OnSpawned(Player __instance) => Tree.OnSpawned(__instance);

    [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static void Update(Player __instance) => Tree.Tick(__instance);

    private static bool InTree(Skills.SkillType skill, out Node node) => TreeDef.BySkill.TryGetValue((int)skill, out node);

    [HarmonyPrefix, HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillLevel))]
    private static bool GetSkillLevel(Skills __instance, Skills.SkillType skillType, ref float __result)
    {
        var st = Tree.For(__instance.m_player);
        // Falling through to the original for players without a tree state, or skills with no
        // node, keeps vanilla behaviour there.
        if (st is null || !InTree(skillType, out var node)) return true;

        int r = st.Rank(node.Id);
        // Level comes only from the node's rank. While severed, one rank is dropped, so rank 3
        // counts as 2 × LevelsPerRank; status effects then modify it and the result is floored.
        if (r > 0 && Tree.Severed(__instance.m_player)) r--;
        float level = r * TreeDef.LevelsPerRank;
        __instance.m_player.GetSEMan().ModifySkillLevel(skillType, ref level);
        __result = Mathf.Floor(level);
        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
    private static bool RaiseSkill(Skills __instance, Skills.SkillType skillType, float factor)
    {
        var st = Tree.For(__instance.m_player);
        if (st is null || !InTree(skillType, out var node)) return true;

        var def = __instance.GetSkillDef(skillType);
        // Uses the vanilla gain formula but feeds the node's branch XP instead. Returning false
        // below means vanilla levels for tree skills never grow.
        var gain = (def?.m_increseStep ?? 1) * factor * Game.m_skillGainRate;
        if (st.AddXp(node.Branch, gain, Plugin.FirstPointXp.Value, Plugin.CostExponent.Value) > 0)
        {
            var p = __instance.m_player;
            // A level-up of 0 plays the vanilla level-up feedback, and the message then shows the
            // points available in the branch.
            p.OnSkillLevelup(skillType, 0);
            p.Message(MessageHud.MessageType.TopLeft, L.T("msg_point", L.Branch(node.Branch), st.BranchAvailable(node.Branch)), 0, def?.m_icon);
        }
        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
    private static bool OnDeath(Skills __instance)
    {
        var st = Tree.For(__instance.m_player);
        if (st is null) return true;

        // Non-tree skills lose the same fraction as the tree: with a loss of 0.05, a level 40
        // skill drops to 38 and its partial progress resets. PendingSevered is consumed on the
        // next spawn in Tree.OnSpawned.
        var loss = __instance.m_DeathLowerFactor * Game.m_skillReductionRate;
        st.LoseXp(loss);
        foreach (var kv in __instance.m_skillData)
        {
            if (InTree(kv.Key, out _)) continue;
            kv.Value.m_level -= kv.Value.m_level * loss;
            kv.Value.m_accumulator = 0;
        }
        Tree.PendingSevered = true;
        __instance.m_player.Message(MessageHud.MessageType.TopLeft, L.T("msg_severed"));
        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    private static void PlayerDeathStart() => Tree.InDeath = true;

    /// <summary>
    /// The finalizer clears InDeath even if Player.OnDeath throws, so Clear never mistakes a later
    /// clear for a death.
    /// </summary>
    [HarmonyFinalizer, HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    private static void PlayerDeathEnd() => Tree.InDeath = false;

    [HarmonyPrefix, HarmonyPatch(typeof(Skills), nameof(Skills.Clear))]
    private static bool Clear(Skills __instance)
    {
        var st = Tree.For(__instance.m_player);
        if (st is null) return true;

        // Outside death, Tree.Reset starts a fresh tree and vanilla clears as usual. During death
        // the tree is wiped and only non-tree entries are removed; the keys are copied to a list
        // first because the dictionary is modified while iterating.
        if (!Tree.InDeath) { Tree.Reset(); return true; }

        st.Wipe();
        foreach (var k in __instance.m_skillData.Keys.Where(k => !InTree(k, out _)).ToList()) __instance.m_skillData.Remove(k);
        __instance.m_player.Message(MessageHud.MessageType.TopLeft, L.T("msg_wither"));
        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Skills), nameof(Skills.CheatRaiseSkill))]
    private static bool CheatRaiseSkill() => BlockCheat();

    [HarmonyPrefix, HarmonyPatch(typeof(Skills), nameof(Skills.CheatResetSkill))]
    private static bool CheatResetSkill() => BlockCheat();

    private static bool BlockCheat()
    {
        Console.instance.Print("SkillDrasil replaces skills. Use skilldrasil_points <n> instead.");
        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnOpenSkills))]
    private static bool OnOpenSkills()
    {
        InventoryGui.instance.Hide();
        TreeUI.Open();
        return false;
    }
}
