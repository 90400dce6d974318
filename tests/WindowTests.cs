using Jotunn.Managers;
using SkillDrasil;
using Xunit;

public class WindowTests
{
    // The window on the Warrior tab, nothing selected.
    static void OpenOnWarrior() => Started.Run("key K", "click Hunter", "click Warrior");

    [Fact]
    public void TheWindowOpensAndClosesWithItsKeysAndTheSkillsButton()
    {
        Host.Menu();
        Started.Run("key K");
        Assert.False(TreeUI.IsOpen);

        Started.Play();
        Started.Run("key K");
        Assert.True(TreeUI.IsOpen);
        Assert.True(GUIManager.IsInputBlocked);
        Started.Run("key K");
        Assert.False(TreeUI.IsOpen);
        Assert.False(GUIManager.IsInputBlocked);
        Started.Run("key K", "key Escape");
        Assert.False(TreeUI.IsOpen);
        Started.Run("key K", "click Close");
        Assert.False(TreeUI.IsOpen);

        foreach (var show in Started.Overlays)
        {
            show(true);
            Started.Run("key K");
            show(false);
            Assert.False(TreeUI.IsOpen);
        }

        var log = Started.Run("skills");
        Assert.True(TreeUI.IsOpen);
        Assert.False(InventoryGui.IsVisible());
        Assert.DoesNotContain("The game's skills panel opens", log);
        Started.Run("key K");
    }

    [Fact]
    public void TheWindowShowsTheBranchTabsTheTreeAndTheBranchCard()
    {
        Started.Play();
        Tree.Local.FreeEarned = 2;
        Started.Run("skill Bows 100");
        OpenOnWarrior();
        Assert.Equal(string.Join("\n", "SkillDrasil", "Free points: 2", "[Close]", "[x Warrior]", "[Hunter  1]", "[Seiðr]",
            "[Wanderer]", "[Artisan]", "3", "6", "9", "15", "War Cry", "Swords", "Axes", "Clubs", "Polearms", "Spears", "Unarmed",
            "Blocking", "Shield-Wall", "Iron Hide", "Berserkgang", "Battle Fervor", "Riposte", "Unshaken", "Bear Shirt", "Warrior",
            "Branch", "This branch's skills earn its points.", "Bosses and new biomes give free points.",
            "Steel, shield and the will to stand.", "Hover a node for details, click to select.", "Warrior:  0 unspent  ·  0 spent",
            "0 / 60 XP to next point", ""), Host.Screen());

        Started.Run("click Hunter");
        var screen = Host.Screen();
        Assert.Contains("[x Hunter  1]\n", screen);
        Assert.Contains("\nHunter's Mark\nBows\nCrossbows\nKnives\nSneak\nSilent Death\n", screen);
        Assert.Contains("\nLone Wolf\nHunter\nBranch\n", screen);
        Assert.Contains("\nHunter:  1 unspent  ·  0 spent\n40 / 143 XP to next point\n", screen);
        Started.Run("key K");
    }

    [Fact]
    public void HoveringSelectingAndLearningANode()
    {
        Started.Play();
        Tree.Local.FreeEarned = 1;
        Started.Run("skill Swords 60");
        OpenOnWarrior();
        Started.Run("hover Swords");
        Assert.EndsWith("\nSwords\nMastery  ·  Warrior\n+20 Swords skill levels per rank.\n[skill_swords_description]\n" +
            "Level 0  →  20 at rank 1\nReady to learn  ·  click to select\nWarrior:  1 unspent  ·  0 spent\n0 / 143 XP to next point\n" +
            "Swords  0/5\nClick, then Learn  (0 → 1)\n", Host.Screen());

        Started.Run("click Swords");
        Assert.Contains("\nReady to learn\n[Learn (Warrior point)]\n", Host.Screen());
        Started.Run("click Learn (");
        Assert.Equal(1, Tree.Local.Rank("swords"));
        var screen = Host.Screen();
        Assert.StartsWith("SkillDrasil\nFree points: 1\n[Close]\n[x Warrior]\n", screen);
        Assert.Contains("\nLevel 20  →  40 at rank 2\nNeeds 2 points spent in Warrior\n[x Learn (free point)]\nWarrior:  0 unspent  ·  1 spent\n", screen);

        Started.Run("click Axes", "click Learn (free point)");
        Assert.Equal(1, Tree.Local.Rank("axes"));
        Assert.Contains("\nFree points: 0\n", Host.Screen());

        Started.Run("click War Cry");
        Assert.Contains("\nNeeds 3 points spent in Warrior\n[x Learn (free point)]\n", Host.Screen());
        Tree.Local.Ranks["clubs"] = 1;
        Started.Run("click Shield-Wall", "click War Cry");
        Assert.Contains("\nLearn a tier 1 perk of this branch first\n[x Learn", Host.Screen());
        Started.Run("click Shield-Wall");
        Assert.Contains("\nNo points available\n[x Learn", Host.Screen());
        Tree.Local.Ranks["lonewolf"] = 1;
        Tree.Local.Ranks["polearms"] = 5;
        Tree.Local.Ranks["spears"] = 5;
        Tree.Local.Ranks["unarmed"] = 5;
        Started.Run("click Bear Shirt");
        Assert.Contains("\nOnly one keystone. Use a Rune of Forgetting to choose again\n[x Learn", Host.Screen());
        Started.Run("key K");
    }

    [Fact]
    public void SkillsOutsideTheTreeHaveASheetOfTheirOwn()
    {
        Started.Play();
        OpenOnWarrior();
        Assert.DoesNotContain("Other skills", Host.Screen());
        Started.Run("key K", "skill 999 30", "key K", "click Other skills");
        var screen = Host.Screen();
        Assert.Contains("\n[Warrior]\n", screen);
        Assert.Contains("\n[Other skills]\n[skill_999]\nLevel 30\nOther skills\n", screen);
        Started.Run("click Warrior");
        Assert.Contains("\nSwords\n", Host.Screen());
        Started.Run("key K");
    }

    [Fact]
    public void TheHudHintTellsOfUnspentPoints()
    {
        Started.Play();
        Started.Run("wait 1");
        Assert.Equal("", Host.Screen());
        Started.Run("skill Swords 60", "wait 1");
        Assert.Equal("SkillDrasil: 1 points to spend  [K]\n", Host.Screen());
        Tree.Local.FreeEarned = 2;
        Started.Run("wait 1");
        Assert.Equal("SkillDrasil: 3 points to spend  [K]\n", Host.Screen());

        Started.Run("key K", "wait 1");
        Assert.DoesNotContain("points to spend", Host.Screen());
        Started.Run("key K");
        Plugin.ShowPointsHint.Value = false;
        Started.Run("wait 1");
        Plugin.ShowPointsHint.Value = true;
        Assert.Equal("", Host.Screen());
    }

    [Fact]
    public void TheWindowIsBuiltAgainInTheChosenLanguage()
    {
        Started.Play();
        OpenOnWarrior();
        Started.Run("key K", "language Russian", "key K");
        var screen = Host.Screen();
        Started.Run("key K", "language English");
        Assert.StartsWith("SkillDrasil\nСвободные очки: 0\n[Закрыть]\n[x Воин]\n[Охотник]\n[Сейд]\n[Странник]\n[Ремесленник]\n", screen);
        Assert.Contains("\nБоевой клич\nSwords\nAxes\n", screen);
    }
}
