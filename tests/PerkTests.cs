using System.Linq;
using SkillDrasil;
using UnityEngine;
using Xunit;

public class PerkTests
{
    delegate void Hook(ref float value);

    static SE_Perks Carrier => Player.m_localPlayer.GetSEMan().m_statusEffects.OfType<SE_Perks>().Single();

    static float After(Hook hook, float value)
    {
        hook(ref value);
        return value;
    }

    static float Hit(Skills.SkillType weapon)
    {
        var hit = new HitData();
        hit.m_damage.m_slash = 100f;
        Carrier.ModifyAttack(weapon, ref hit);
        return hit.m_damage.m_slash;
    }

    static void Only(params string[] ids)
    {
        Tree.Local.Ranks.Clear();
        foreach (var id in ids) Tree.Local.Ranks[id] = TreeDef.ById[id].MaxRank;
    }

    [Fact]
    public void EachLearnedPerkChangesTheGamesValueThroughTheCarrier()
    {
        Started.Play();
        Started.Run("wait 0.1");
        var p = Player.m_localPlayer;
        var c = Carrier;
        Only("berserkgang", "silentdeath", "steadyaim", "arcanesurge", "keeneye", "galdr", "ironhide", "battlefervor",
            "minersgrit", "unshaken", "shadowstep", "ghost", "vigor", "runeward", "sealborn", "springstep", "windrunner",
            "hardworker", "quickstudy", "shieldwall", "riposte", "eitrwell", "fleetfoot", "secondwind", "featherfall",
            "deeppockets", "buildersease");
        Assert.Equal(100f, Hit(Skills.SkillType.Swords), 3);
        p.m_health = 20f;
        Assert.Equal(120f, Hit(Skills.SkillType.Swords), 3);
        Assert.Equal(115f, Hit(Skills.SkillType.Bows), 3);
        p.m_crouching = true;
        Assert.Equal(132.25f, Hit(Skills.SkillType.Crossbows), 3);
        Assert.Equal(132.25f, Hit(Skills.SkillType.BloodMagic), 3);
        var backstab = new HitData();
        c.ModifyAttack(Skills.SkillType.Knives, ref backstab);
        Assert.Equal(1.5f, backstab.m_backstabBonus);

        Assert.Equal(19f, After((ref float v) => c.ModifyArmorMods(ref v), 10f));
        p.m_rightItem = new ItemDrop.ItemData { m_shared = { m_skillType = Skills.SkillType.Axes } };
        Assert.Equal(8f, After((ref float v) => c.ModifyAttackStaminaUsage(10f, ref v), 10f), 3);
        p.m_rightItem.m_shared.m_skillType = Skills.SkillType.Pickaxes;
        Assert.Equal(7f, After((ref float v) => c.ModifyAttackStaminaUsage(10f, ref v), 10f), 3);
        Assert.Equal(6f, After((ref float v) => c.ModifyStagger(10f, ref v), 10f), 3);
        Assert.Equal(6f, After((ref float v) => c.ModifySneakStaminaUsage(10f, ref v), 10f), 3);
        Assert.Equal(5f, After((ref float v) => c.ModifyStealth(10f, ref v), 10f), 3);
        Assert.Equal(6f, After((ref float v) => c.ModifySwimStaminaUsage(10f, ref v), 10f), 3);
        Assert.Equal(7f, After((ref float v) => c.ModifyJumpStaminaUsage(10f, ref v), 10f), 3);
        Assert.Equal(7.5f, After((ref float v) => c.ModifyBlockStaminaUsage(10f, ref v), 10f), 3);
        Assert.Equal(8f, After((ref float v) => c.ModifyRunStaminaDrain(10f, ref v, default), 10f), 3);
        Assert.Equal(7.5f, After((ref float v) => c.ModifyDodgeStaminaUsage(10f, ref v), 10f), 3);
        Assert.Equal(7f, After((ref float v) => c.ModifyHomeItemStaminaUsage(10f, ref v), 10f), 3);
        Assert.Equal(1.3f, After((ref float v) => c.ModifyTimedBlockBonus(ref v), 1f), 3);
        Assert.Equal(1.3f, After((ref float v) => c.ModifyHealthRegen(ref v), 1f), 3);
        Assert.Equal(1.15f, After((ref float v) => c.ModifyStaminaRegen(ref v), 1f), 3);
        Assert.Equal(1.25f, After((ref float v) => c.ModifyEitrRegen(ref v), 1f), 3);
        Assert.Equal(1.15f, After((ref float v) => c.ModifyRaiseSkill(Skills.SkillType.Swords, ref v), 1f), 3);
        Assert.Equal(5f, After((ref float v) => c.ModifyFallDamage(10f, ref v), 10f), 3);
        Assert.Equal(350f, After((ref float v) => c.ModifyMaxCarryWeight(300f, ref v), 300f));
        Assert.Equal(5.4f, After((ref float v) => c.ModifySpeed(5f, ref v, p, default), 5f), 3);
        p.m_swimming = true;
        Assert.Equal(5f, After((ref float v) => c.ModifySpeed(5f, ref v, p, default), 5f), 3);
        var mods = new HitData.DamageModifiers();
        c.ModifyDamageMods(ref mods);
        Assert.Equal(new[] { HitData.DamageModifier.Resistant, HitData.DamageModifier.Resistant, HitData.DamageModifier.Resistant,
            HitData.DamageModifier.Normal }, new[] { mods.m_fire, mods.m_frost, mods.m_lightning, mods.m_blunt });

        Plugin.PerkStrength.Value = 2f;
        p.m_health = 100f;
        try
        {
            Only("bearshirt");
            Assert.Equal(160f, Hit(Skills.SkillType.Swords), 3);
            Assert.Equal(6f, After((ref float v) => c.ModifyArmorMods(ref v), 10f), 3);
            Only("lonewolf");
            Assert.Equal(160f, Hit(Skills.SkillType.Bows), 3);
            Assert.Equal(160f, Hit(Skills.SkillType.Knives), 3);
            Assert.Equal(70f, Hit(Skills.SkillType.Unarmed), 3);
            Assert.Equal(100f, Hit(Skills.SkillType.ElementalMagic), 3);
            Only("volvasoath");
            Assert.Equal(160f, Hit(Skills.SkillType.ElementalMagic), 3);
            Assert.Equal(70f, Hit(Skills.SkillType.Swords), 3);
            Assert.Equal(1.5f, After((ref float v) => c.ModifyEitrRegen(ref v), 1f), 3);
            Only("endlessroad");
            Assert.Equal(1.8f, After((ref float v) => c.ModifyStaminaRegen(ref v), 1f), 3);
            Assert.Equal(200f, After((ref float v) => c.ModifyMaxCarryWeight(300f, ref v), 300f));
            Only("homesteader");
            Assert.Equal(500f, After((ref float v) => c.ModifyMaxCarryWeight(300f, ref v), 300f));
            Assert.Equal(1.5f, After((ref float v) => c.ModifyRaiseSkill(Skills.SkillType.Swords, ref v), 1f), 3);
            var taken = new HitData();
            taken.m_damage.m_slash = 100f;
            c.OnDamaged(taken, null);
            Assert.Equal(125f, taken.m_damage.m_slash, 3);
        }
        finally { Plugin.PerkStrength.Value = 1f; }

        Only("shieldwall", "riposte", "bearshirt");
        p.GetSEMan().AddStatusEffect(Perks.SeveredHash);
        Assert.Equal(7.5f, After((ref float v) => c.ModifyBlockStaminaUsage(10f, ref v), 10f), 3);
        Assert.Equal(1f, After((ref float v) => c.ModifyTimedBlockBonus(ref v), 1f));
        Assert.Equal(100f, Hit(Skills.SkillType.Swords));
    }

    [Fact]
    public void FletchersLuckFocusedMindAndHearthkeeperPatchTheGame()
    {
        Started.Play();
        var p = Player.m_localPlayer;
        var arrows = new ItemDrop.ItemData { m_stack = 100, m_shared = { m_itemType = ItemDrop.ItemData.ItemType.Ammo } };
        p.GetInventory().AddItem(arrows);
        var attack = new Attack { m_character = p };
        for (var i = 0; i < 40; i++) attack.UseAmmo(out _);
        Assert.Equal(60, arrows.m_stack);
        Tree.Local.Ranks["fletcher"] = 1;
        for (var i = 0; i < 40; i++) attack.UseAmmo(out _);
        Assert.InRange(arrows.m_stack, 21, 59);

        Plugin.PerkStrength.Value = 3f;
        for (var i = 0; i < 20; i++)
        {
            var last = new ItemDrop.ItemData { m_shared = { m_itemType = ItemDrop.ItemData.ItemType.Ammo } };
            p.GetInventory().GetAllItems().Clear();
            p.GetInventory().AddItem(last);
            Assert.True(attack.UseAmmo(out var used));
            Assert.Equal(0, used.m_stack);
        }
        Plugin.PerkStrength.Value = 1f;

        p.m_eitr = 100f;
        p.UseEitr(30f);
        Assert.Equal(70f, p.m_eitr, 3);
        Tree.Local.Ranks["focusedmind"] = 1;
        p.UseEitr(30f);
        Assert.Equal(46f, p.m_eitr, 3);

        p.UpdateFood(1f);
        Tree.Local.Ranks["hearthkeeper"] = 1;
        p.UpdateFood(1f);
        Assert.Equal(1.8f, p.m_foodTimer, 3);
    }
}
