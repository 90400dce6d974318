using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using SkillDrasil;
using Xunit;

public class LoadTests
{
    [Fact]
    public void ThePluginLoadsThroughTheHostsStart()
    {
        Assert.DoesNotContain("Missing icon", Started.StartLog);

        var settings = File.ReadAllLines("BepInEx/config/pritarex.skilldrasil.cfg");
        Assert.Equal(new[]
        {
            "[Progression]", "FirstPointXp = 60", "CostExponent = 1.25", "[Balance]", "SeveredRootsSeconds = 600", "PerkStrength = 1",
            "[Client]", "ShowPointsHint = true", "OpenTreeKey = K", "CheckForUpdates = true", "[Abilities]", "Modifier = LeftAlt",
            "KeyWarrior = Alpha1", "KeyHunter = Alpha2", "KeySeidr = Alpha3", "KeyWanderer = Alpha4", "KeyArtisan = Alpha5",
        }, settings);
        Assert.Equal(60f, Plugin.FirstPointXp.Value);

        Assert.Equal("Close", Localization.instance.Localize("$sd_close"));
        Localization.instance.SetLanguage("Russian");
        Assert.Equal("Закрыть", Localization.instance.Localize("$sd_close"));
        Localization.instance.SetLanguage("English");

        var effects = new[] { "Perks", "Severed", "Forget", "warcry", "huntersmark", "volvaschant", "galestep", "tirelesstoil" };
        Assert.All(effects, e => Assert.NotNull(ObjectDB.instance.GetStatusEffect(("SkillDrasil_" + e).GetStableHashCode())));

        var rune = ObjectDB.instance.GetItemPrefab("SkillDrasil_RuneOfForgetting").GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal("$sd_item_rune", rune.m_name);
        Assert.Equal("item_rune", Assert.Single(rune.m_icons).name);
        Assert.Equal("SkillDrasil_Forget", rune.m_consumeStatusEffect.name);
        var recipe = ObjectDB.instance.m_recipes["SkillDrasil_RuneOfForgetting"];
        Assert.Equal(CraftingStations.Workbench, recipe.CraftingStation);
        Assert.Equal(new[] { ("Stone", 10), ("Resin", 10), ("GreydwarfEye", 5) }, recipe.Requirements);

        Console.instance = new Console();
        Assert.DoesNotContain("Unknown command", Started.Run("devcommands", "skilldrasil_points 0"));

        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n);
        Assert.Equal(new[]
        {
            "Attack.UseAmmo", "InventoryGui.OnOpenSkills", "Player.Load", "Player.OnDeath", "Player.OnSpawned", "Player.Save",
            "Player.Update", "Player.UpdateFood", "Player.UseEitr", "Player.UseHotbarItem", "Skills.CheatRaiseSkill",
            "Skills.CheatResetSkill", "Skills.Clear", "Skills.GetSkillLevel", "Skills.OnDeath", "Skills.RaiseSkill",
        }, patched);
    }
}
