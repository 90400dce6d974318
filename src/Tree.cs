/*
 * Holds the skill tree state for the local player and ties it to the player's lifecycle. One owner
 * and its state are cached together. For binds lazily on first lookup, Bind parses saved data or
 * migrates vanilla skill levels, and Save writes the state back. Tick keeps the perk carrier
 * effect on the player and checks milestones every five seconds.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace SkillDrasil;

internal static class Tree
{
    private static Player owner;
    private static TreeState state;
    private static int migratedPoints;
    private static float milestoneTimer;

    public static bool InDeath;
    public static bool PendingSevered;

    public static TreeState Local => For(Player.m_localPlayer);

    /// <summary>
    /// Returns the cached state for the bound owner and binds any other local player on demand.
    /// Remote players get null, which makes SkillPatches fall through to vanilla.
    /// </summary>
    public static TreeState For(Player p)
    {
        if (!p) return null;
        if (p == owner) return state;
        if (p != Player.m_localPlayer) return null;
        Bind(p);
        return state;
    }

    public static void Bind(Player p)
    {
        owner = p;
        migratedPoints = 0;
        p.m_customData.TryGetValue(TreeState.Key, out var raw);
        state = TreeState.Parse(raw);

        // A null parse means the data was missing or unreadable. Either way the tree is rebuilt
        // from vanilla skill levels, and the earned total is kept for the spawn message.
        if (state is not null) return;
        if (!string.IsNullOrEmpty(raw))
        {
            // Something is there but unreadable. Keep the backup and start over.
            Plugin.Log.LogError("Unreadable SkillDrasil data, kept as backup and starting over.");
            p.m_customData["SkillDrasil.bak"] = raw;
        }
        state = TreeState.Migrate(p.m_skills.m_skillData.Select(kv => new KeyValuePair<int, float>((int)kv.Key, kv.Value.m_level)));
        migratedPoints = state.Earned.Sum();
    }

    public static void Reset()
    {
        // The owner is kept, so this empty state replaces the current player's tree in memory.
        state = new TreeState();
    }

    public static bool Severed(Player p) => p.GetSEMan().HaveStatusEffect(Perks.SeveredHash);

    public static bool PerkActive(string id) => PerkRank(id) > 0;

    public static int PerkRank(string id)
    {
        var r = Local?.Rank(id) ?? 0;
        // Perks of tier 3 or above report rank 0 while the severed effect is active.
        return r > 0 && TreeDef.ById[id].Tier >= 3 && Severed(Player.m_localPlayer) ? 0 : r;
    }

    public static void Save(Player p)
    {
        if (p == owner && state is not null) p.m_customData[TreeState.Key] = state.Serialize();
    }

    public static void OnSpawned(Player p)
    {
        if (p != Player.m_localPlayer) return;
        For(p);

        if (PendingSevered)
        {
            PendingSevered = false;
            var se = p.GetSEMan().AddStatusEffect(Perks.SeveredHash, true);
            if (se) se.m_ttl = Plugin.SeveredSeconds.Value;
        }
        if (migratedPoints > 0)
        {
            p.Message(MessageHud.MessageType.Center, L.T("msg_migrated", migratedPoints, Plugin.OpenKey.Value));
            migratedPoints = 0;
        }
    }

    public static void Tick(Player p)
    {
        if (p != Player.m_localPlayer || p.IsDead()) return;

        var se = p.GetSEMan();
        // Re-adds the perk carrier whenever it is missing, keeping the SE_Perks hooks in effect.
        if (!se.HaveStatusEffect(Perks.CarrierHash)) se.AddStatusEffect(Perks.CarrierHash, false);

        // The timer counts down each frame and resets to 5, so claims run every five seconds.
        // Count calls Claim on each boss key and each known milestone biome, and counts only the
        // true results.
        if ((milestoneTimer -= Time.deltaTime) > 0 || !ZoneSystem.instance) return;
        milestoneTimer = 5;

        var st = For(p);
        var claimed = ZoneSystem.instance.GetGlobalKeys().Where(k => k.StartsWith(TreeDef.BossKeyPrefix))
            .Concat(p.m_knownBiome.Where(TreeDef.MilestoneBiomes.Contains)).Count(st.Claim);
        if (claimed > 0) p.Message(MessageHud.MessageType.TopLeft, L.T("msg_milestone", claimed));
    }
}
