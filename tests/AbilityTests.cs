/*
 * Tests that drive the plug-in the way a player would and read back the outcome. Started issues
 * host commands and returns what they logged, and the tests check ability casts, cooldowns, costs
 * and the Rune of Forgetting refund against that log, the players' status effects and Tree.Local.
 * The tests share static state: the clock, Tree.Local and the local player. Each test therefore
 * calls Started.Play first, and PlayWithAbilities also moves the clock forward so that no cooldown
 * is carried over.
 */
using System.Collections.Generic;
using System.Linq;
using SkillDrasil;
using UnityEngine;
using Xunit;

public class AbilityTests
{
    static bool Has(Character c, string ability) => c.GetSEMan().HaveStatusEffect(("SkillDrasil_" + ability).GetStableHashCode());

    // Into the world with every ability learned and no cooldown left from an earlier test.
    static Player PlayWithAbilities()
    {
        Started.Play();
        // The clock is moved forward, not reset, so that a cooldown started by an earlier test has
        // ended; War Cry's is 120 s, well under 1000.
        Time.time += 1000f;
        foreach (var id in new[] { "warcry", "huntersmark", "volvaschant", "galestep", "tirelesstoil" }) Tree.Local.Ranks[id] = 1;
        return Player.m_localPlayer;
    }

    [Fact]
    public void AbilitiesCastWithTheModifierAndTheirKey()
    {
        Started.Play();
        // No ability has been learned yet, so the modifier key with its number casts nothing.
        Assert.DoesNotContain("War Cry", Started.Run("key LeftAlt+Alpha1"));
        var p = PlayWithAbilities();
        // One player stands at 14 units and one at 16. The check after the cast shows that War
        // Cry's reach lies between the two.
        var near = new Player();
        near.transform.position = new Vector3(14f, 0f, 0f);
        var far = new Player();
        far.transform.position = new Vector3(16f, 0f, 0f);
        // While any overlay is shown, the cast key does nothing; the Remaining check below covers
        // every loop pass.
        foreach (var show in Started.Overlays)
        {
            show(true);
            Started.Run("key LeftAlt+Alpha1");
            show(false);
        }
        // Neither a bare number key nor the modifier cast between the two K presses starts the
        // cooldown.
        Started.Run("key Alpha1", "key K", "key LeftAlt+Alpha1", "key K");
        Assert.Equal(0f, Abilities.Remaining("warcry"));

        var log = Started.Run("key LeftAlt+Alpha1");
        Assert.Contains("Effect fx_GP_Activation\nEffect sfx_goblinbrute_shout\n[TopLeft] War Cry!", log);
        Assert.True(Has(p, "warcry") && Has(near, "warcry") && !Has(far, "warcry"));
        Assert.Contains("[TopLeft] War Cry is ready in 120 s", Started.Run("key LeftAlt+Alpha1"));
        Started.Run("wait 15");
        Assert.False(Has(p, "warcry"));
        Object.Destroy(near);
        Object.Destroy(far);

        // 29 eitr fails the chant's cost check and 30 passes. The chant uses all of it and, over
        // 11 s, raises health from 50 to 90.
        p.m_eitr = 29f;
        log = Started.Run("key LeftAlt+Alpha3");
        Assert.Contains("Hud: the eitr bar flashes\n[Center] [hud_eitrrequired]", log);
        Assert.Equal(0f, Abilities.Remaining("volvaschant"));
        p.m_eitr = 30f;
        p.m_health = 50f;
        Started.Run("key LeftAlt+Alpha3", "wait 11");
        Assert.Equal(0f, p.m_eitr);
        Assert.Equal(90f, p.m_health, 0);

        Assert.Contains("[TopLeft] No enemies nearby", Started.Run("key LeftAlt+Alpha2"));
        Assert.Equal(0f, Abilities.Remaining("huntersmark"));
        Started.Run("enemy 2", "key LeftAlt+Alpha2");
        var enemies = new List<Character>();
        Character.GetCharactersInRange(p.transform.position, 25f, enemies);
        enemies.RemoveAll(c => c is Player);
        Assert.Equal(2, enemies.Count(c => Has(c, "huntersmark")));
        var hit = new HitData();
        hit.m_damage.m_pierce = 100f;
        enemies[0].GetSEMan().m_statusEffects.Single().OnDamaged(hit, p);
        // The mark scales the marked enemy's damage taken: 100 pierce becomes 125, which is 25%
        // more.
        Assert.Equal(125f, hit.m_damage.m_pierce, 3);
        enemies.ForEach(Object.Destroy);

        p.m_stamina = 10f;
        Started.Run("key LeftAlt+Alpha4");
        // Gale Step raises stamina from 10 to 60 and scales a base speed of 5 to 6, which is 20%
        // faster.
        Assert.Equal(60f, p.m_stamina);
        var speed = 5f;
        p.GetSEMan().m_statusEffects.ForEach(se => se.ModifySpeed(5f, ref speed, p, default));
        Assert.Equal(6f, speed, 3);

        Started.Run("key LeftAlt+Alpha5");
        var stamina = new[] { Skills.SkillType.Pickaxes, Skills.SkillType.Axes, Skills.SkillType.Swords }.Select(weapon =>
        {
            p.m_rightItem = new ItemDrop.ItemData { m_shared = { m_skillType = weapon } };
            var use = 10f;
            p.GetSEMan().m_statusEffects.ForEach(se => se.ModifyAttackStaminaUsage(10f, ref use));
            return use;
        });
        // Tireless Toil drops attack stamina from 10 to 0 with a pickaxe or an axe and leaves a
        // sword's cost alone.
        Assert.Equal(new[] { 0f, 0f, 10f }, stamina);
        Started.Run("wait 30");
        Assert.False(Has(p, "tirelesstoil"));
    }

    [Fact]
    public void TheModifierKeepsTheNumberKeysFromTheHotbar()
    {
        var p = PlayWithAbilities();
        Started.Run("give SkillDrasil_RuneOfForgetting", "key LeftAlt+Alpha1");
        // With the modifier held, Alpha1 casts instead of using hotbar slot 1, so the rune's stack
        // stays at 1.
        Assert.Equal(1, Assert.Single(p.GetInventory().GetAllItems()).m_stack);
    }

    [Fact]
    public void TheCooldownBarShowsTheLearnedAbilities()
    {
        var p = PlayWithAbilities();
        Tree.Local.Ranks.Remove("huntersmark");
        Tree.Local.Ranks.Remove("volvaschant");
        Tree.Local.Ranks.Remove("tirelesstoil");
        Started.Run("key LeftAlt+Alpha1", "wait 10.5");
        // Only War Cry and Gale Step are still learned. 120 − 10.5 leaves 109.5 s, which the bar
        // shows as 110.
        Assert.Equal("110\nAlt+1\nAlt+4\n", Host.Screen());
        Started.Run("key K");
        Assert.DoesNotContain("Alt+1", Host.Screen());
        Started.Run("key K");
        p.m_dead = true;
        // The bar empties once the local player is dead and a frame has passed.
        Started.Run("wait 0.1");
        Assert.Equal("", Host.Screen());
        p.m_dead = false;
    }

    [Fact]
    public void TheRuneOfForgettingRefundsEveryRank()
    {
        Started.Play();
        Tree.Local.FreeEarned = 2;
        Started.Run("skill Swords 100");
        Tree.Local.Spend("swords");
        Tree.Local.Spend("axes");
        Tree.Local.Spend("clubs");
        var log = Started.Run("give SkillDrasil_RuneOfForgetting", "key Alpha1");
        Assert.Equal("1|40,0,0,0,0|1,0,0,0,0|2||", Tree.Local.Serialize());
        Assert.Contains("[Center] Your roots are unbound. All points refunded.", log);
        Assert.Empty(Player.m_localPlayer.GetInventory().GetAllItems());
    }
}
