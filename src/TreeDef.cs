/*
 * Defines the skill tree as fixed data: one flat array of nodes in five branches. Each branch has
 * skill masteries, two perks for each of tiers 1 to 3, one ability and one keystone. Small factory
 * helpers fill in the fields that differ between these four kinds, so a node's kind follows from
 * its Skill, Tier and IsAbility values rather than from a stored tag. Two lookup tables are built
 * from the array when the class is first used: one keyed by id, and one keyed by game skill number
 * for masteries. Node.RequiredSpent reads only these fixed fields, so the tree holds no player
 * state.
 */
using System.Collections.Generic;
using System.Linq;

namespace SkillDrasil
{
    // One node in the tree. Everything the UI, spend logic and per-frame apply all read from.
    public sealed class Node
    {
        /// <summary>
        /// Key into TreeDef.ById, so it must be unique across every node or building that
        /// dictionary fails. For masteries it is derived from the display name.
        /// </summary>
        public readonly string    Id;
        public readonly string    Name;
        public readonly Branch    Branch;
        /// <summary>
        /// Nonzero marks a mastery and is the game skill number it raises. Masteries must not share
        /// one, because TreeDef.BySkill is keyed on it.
        /// </summary>
        public readonly int       Skill;        // 0 = perk or ability
        /// <summary>
        /// 1 to 3 for ordinary perks and KeystoneTier for keystones. Abilities also have Tier 0,
        /// just like masteries, so Tier alone does not tell the kinds apart.
        /// </summary>
        public readonly int       Tier;         // 0 for a mastery
        public readonly bool      IsAbility;
        /// <summary>
        /// Rank cap for non-masteries only. Masteries ignore it and cap at five through MaxRank,
        /// even though the mastery factory passes 1.
        /// </summary>
        readonly int perkRanks;
        public readonly string    Effect;
        public readonly string    Icon;
        public readonly string    Lore;

        public Node(string id, string name, Branch branch, int skill, int tier, string effect,
                    string icon = null, string lore = null, int ranks = 1, bool ability = false)
        {
            Id = id; Name = name; Branch = branch; Skill = skill; Tier = tier; Effect = effect;
            Icon = icon; Lore = lore; perkRanks = ranks; IsAbility = ability;
        }

        /// <summary>
        /// A mastery is recognised only by a nonzero Skill; no other field marks it.
        /// </summary>
        public bool IsMastery  => Skill != 0;
        /// <summary>
        /// In the shown tree only the keystone factory sets Tier to KeystoneTier, so exactly one
        /// node per branch matches.
        /// </summary>
        public bool IsKeystone => Tier == KeystoneTier;

        // masteries go to five
        public int MaxRank => IsMastery ? 5 : perkRanks;

        // What must already be spent in the whole tree before the given rank can be
        // bought. The ability slots need 3 points.
        public int RequiredSpent(int nextRank)
        {
            // Masteries need two points already spent for each rank above the first: rank 1 needs
            // 0, rank 3 needs 4, rank 5 needs 8. This check comes first because a mastery's Tier
            // is 0, and the last line would otherwise return 0 for every rank.
            if (IsMastery)    return (nextRank - 1) * 2;
            // Must come before the Tier * 3 rule, which would give a keystone 12 instead of 15.
            if (IsKeystone)   return KeystoneSpent;
            // Abilities have Tier 0, so without this check they would fall through to the last
            // line and need nothing.
            if (IsAbility)    return 3;
            // Ordinary perks ignore nextRank, so every rank of a multi-rank perk has the same
            // gate: tier 1 needs 3 spent, tier 2 needs 6 and tier 3 needs 9.
            return Tier * 3;
        }

        /// <summary>
        /// Keystones sit one tier above the last perk tier. They need 15 points spent, more than
        /// the 9 that opens tier 3.
        /// </summary>
        public const int KeystoneTier  = 4;
        public const int KeystoneSpent = 15;
    }

    // The five branches, in TreeDef.BranchNames' order: code casts 0..4 to it.
    public enum Branch { Warrior, Hunter, Seidr, Wanderer, Artisan }

    // Why TreeState.CanSpend refuses a node; None when it can be bought.
    public enum Block { None, Maxed, NeedSpent, NeedPerk, KeystoneTaken, NoPoints }

    // the tree itself.
    public static class TreeDef
    {
        /// <summary>
        /// Feeds the mastery effect text built in M, so Swords reads "+20 Swords skill levels per
        /// rank."
        /// </summary>
        public const int    LevelsPerRank      = 20;
        public const string BossKeyPrefix      = "defeated_";

        /// <summary>
        /// Indexed by (int)Branch, so this order must stay in step with the enum. The same holds
        /// for BranchIconSkill and BranchLore.
        /// </summary>
        public static readonly string[] BranchNames = { "Warrior", "Hunter", "Seiðr", "Wanderer", "Artisan" };
        /// <summary>
        /// One game skill number per branch. Each matches the Skill of a mastery in that same
        /// branch.
        /// </summary>
        public static readonly int[]    BranchIconSkill = { 1, 8, 9, 102, 12 };   // Swords, Bows, Elemental, Run, Pickaxes

        public static readonly string[] BranchLore =
        {
            "Steel, shield and the will to stand.",
            "Patience, silence and the clean kill.",
            "The eitr-craft of the völva.",
            "Wind at your heels, sky beneath your feet.",
            "Hands that shape the world.",
        };

        /// <summary>
        /// Biome localisation tokens, kept in a set for fast membership tests.
        /// </summary>
        public static readonly HashSet<string> MilestoneBiomes = new HashSet<string>
        {
            "$biome_blackforest", "$biome_swamp", "$biome_mountain", "$biome_plains",
            "$biome_mistlands",   "$biome_ashlands", "$biome_deepnorth", "$biome_ocean"
        };

        /// <summary>
        /// Builds a mastery. Its id is the name with spaces removed and lowercased, so "Elemental
        /// Magic" becomes "elementalmagic". Tier is 0, there is no icon or lore, and the rank count
        /// of 1 is ignored because MaxRank gives masteries five.
        /// </summary>
        static Node M(string name, Branch b, int skill) =>
            new Node(name.Replace(" ", "").ToLowerInvariant(), name, b, skill, 0,
                     $"+{LevelsPerRank} {name} skill levels per rank.", null, null, 1, false);

        /// <summary>
        /// Builds an ordinary perk: Skill 0 so it is not a mastery, the tier as given, and one rank
        /// unless stated.
        /// </summary>
        static Node P(string id, string name, Branch b, int tier, string effect, string icon, string lore, int ranks = 1) =>
            new Node(id, name, b, 0, tier, effect, icon, lore, ranks, false);

        /// <summary>
        /// Builds a keystone with Tier fixed at KeystoneTier, a single rank and no icon.
        /// </summary>
        static Node K(string id, string name, Branch b, string effect, string lore) =>
            new Node(id, name, b, 0, Node.KeystoneTier, effect, null, lore, 1, false);

        /// <summary>
        /// Builds an ability. Skill and Tier are both 0, so only the IsAbility flag separates it
        /// from a perk in RequiredSpent. Its id must also appear in Abilities' definitions, whose
        /// lookups use First and throw when nothing matches.
        /// </summary>
        static Node A(string id, string name, Branch b, string effect, string lore) =>
            new Node(id, name, b, 0, 0, effect, null, lore, 1, ability: true);

        /// <summary>
        /// Abilities.NodeOf takes the first ability found for each branch, and each branch here
        /// holds exactly one. The mastery skill numbers across all branches are distinct, as
        /// BySkill requires.
        /// </summary>
        public static readonly Node[] Nodes = new Node[]
        {
            // ---------------------------------------------------------------- Warrior
            M("Swords",   Branch.Warrior, 1), M("Axes",  Branch.Warrior, 7), M("Clubs", Branch.Warrior, 3),
            M("Polearms", Branch.Warrior, 4), M("Spears",Branch.Warrior, 5), M("Unarmed",Branch.Warrior, 11), M("Blocking",Branch.Warrior, 6),

            P("shieldwall",  "Shield-Wall",  Branch.Warrior, 1, "Blocking costs 25% less stamina.",        "ShieldBanded",
              "Lock shields. Hold the line.", ranks: 1),
            P("berserkgang", "Berserkgang",  Branch.Warrior, 2, "Below 30% health: +20% melee damage.",    "AxeBerzerkr",
              "The bear-shirt's fury wakes when blood runs low.", ranks: 1),
            P("riposte",     "Riposte",      Branch.Warrior, 3, "Parries are 30% stronger.",               "ShieldBronzeBuckler",
              "Turn their strength against them.", ranks: 1),
            P("ironhide",    "Iron Hide",    Branch.Warrior, 1, "+3 armor per rank.",                      null,
              "Scars are a second coat of mail.", ranks: 3),
            P("battlefervor","Battle Fervor",Branch.Warrior, 2, "Melee attacks cost 10% less stamina per rank.", null,
              "The fight feeds itself.", ranks: 2),
            P("unshaken",    "Unshaken",     Branch.Warrior, 3, "Take 40% less stagger.",                  null,
              "Roots run deep. The oak does not fall.", ranks: 1),

            A("warcry",      "War Cry",      Branch.Warrior,
              "You and allies within 15 m deal 20% more damage for 15 s.\nCooldown 2 min.",
              "One voice, and the line holds."),

            K("bearshirt",   "Bear Shirt",   Branch.Warrior,
              "+30% melee damage.\nDrawback: 40% less armor.", "Shed the mail. Become the bear."),

            // ---------------------------------------------------------------- Hunter
            M("Bows",     Branch.Hunter, 8), M("Crossbows", Branch.Hunter, 14),
            M("Knives",   Branch.Hunter, 2), M("Sneak",     Branch.Hunter, 101),

            P("silentdeath","Silent Death", Branch.Hunter, 1, "Sneak attacks deal 50% more bonus damage.", "KnifeFlint",
              "Strike before they know you are there.", ranks: 1),
            P("steadyaim",  "Steady Aim",   Branch.Hunter, 2, "+15% bow and crossbow damage while crouched.", "BowHuntsman",
              "Breathe. Kneel. Loose.", ranks: 1),
            P("fletcher",   "Fletcher's Luck", Branch.Hunter, 3, "25% chance to not use up ammo.", "ArrowWood",
              "A good hunter wastes nothing.", ranks: 1),
            P("shadowstep", "Shadowstep",   Branch.Hunter, 1, "Sneaking costs 20% less stamina per rank.", null,
              "Move as the mist moves.", ranks: 2),
            P("keeneye",    "Keen Eye",     Branch.Hunter, 2, "+5% bow and crossbow damage per rank.", null,
              "The hawk's eye misses nothing.", ranks: 3),
            P("ghost",      "Ghost",        Branch.Hunter, 3, "50% harder to notice while sneaking.", null,
              "Here, then gone.", ranks: 1),

            A("huntersmark", "Hunter's Mark", Branch.Hunter,
              "Enemies within 25 m take 25% more damage from everyone for 15 s.\nCooldown 90 s.",
              "Point, and the pack follows."),

            K("lonewolf",    "Lone Wolf",    Branch.Hunter,
              "+30% bow, crossbow and knife damage.\nDrawback: other melee weapons deal 30% less.",
              "No shield-brothers. No mercy."),

            // ---------------------------------------------------------------- Seiðr
            M("Elemental Magic", Branch.Seidr, 9), M("Blood Magic", Branch.Seidr, 10),

            P("eitrwell",    "Eitr Well",   Branch.Seidr, 1, "+25% eitr regeneration.", "Eitr",
              "Drink deep from the well beneath the roots.", ranks: 1),
            P("focusedmind", "Focused Mind",Branch.Seidr, 2, "All eitr costs 20% less.", "MeadEitrMinor",
              "A quiet mind spends less of itself.", ranks: 1),
            P("arcanesurge", "Arcane Surge",Branch.Seidr, 3, "+15% elemental and blood magic damage.", "StaffFireball",
              "Let the eitr burn bright.", ranks: 1),
            P("vigor",       "Völva's Vigor",Branch.Seidr,1, "+15% health regeneration per rank.", null,
              "The seeress outlives the warrior.", ranks: 2),
            P("galdr",       "Galdr",       Branch.Seidr, 2, "+5% elemental and blood magic damage per rank.", null,
              "Sing the runes and they answer.", ranks: 3),
            P("runeward",    "Rune Ward",   Branch.Seidr, 3, "Resistant to fire, frost and lightning.", null,
              "Carved on the skin, the runes hold back the storm.", ranks: 1),

            A("volvaschant", "Völva's Chant", Branch.Seidr,
              "Costs 30 eitr. You and allies within 15 m regain 40% health over 10 s.\nCooldown 2 min.",
              "The old songs mend what steel has torn."),

            K("volvasoath",  "Völva's Oath", Branch.Seidr,
              "+30% magic damage, +25% eitr regeneration.\nDrawback: weapons deal 30% less.",
              "Lay down the blade. Take up the staff for good."),

            // ---------------------------------------------------------------- Wanderer
            M("Run", Branch.Wanderer, 102), M("Jump", Branch.Wanderer, 100),
            M("Swim", Branch.Wanderer, 103), M("Dodge", Branch.Wanderer, 108), M("Ride", Branch.Wanderer, 110),

            P("fleetfoot",   "Fleetfoot",   Branch.Wanderer, 1, "Running costs 20% less stamina.", "MeadStaminaMinor",
              "The road is long. Your stride is longer.", ranks: 1),
            P("secondwind",  "Second Wind", Branch.Wanderer, 2, "Dodging costs 25% less stamina.", "MeadStaminaLingering",
              "One more breath. One more step.", ranks: 1),
            P("featherfall", "Featherfall", Branch.Wanderer, 3, "Take 50% less fall damage.", "CapeFeather",
              "Drift down like a leaf from Yggdrasil's crown.", ranks: 1),
            P("sealborn",    "Seal-Born",   Branch.Wanderer, 1, "Swimming costs 20% less stamina per rank.", null,
              "The fjord is just another road.", ranks: 2),
            P("springstep",  "Spring Step", Branch.Wanderer, 2, "Jumping costs 10% less stamina per rank.", null,
              "Leap the stream. Leap the wall.", ranks: 3),
            P("windrunner",  "Windrunner",  Branch.Wanderer, 3, "+8% movement speed.", null,
              "Outrun the storm.", ranks: 1),

            A("galestep",    "Gale Step", Branch.Wanderer,
              "Restore 50% stamina and move 20% faster for 8 s.\nCooldown 60 s.",
              "Borrow the storm's legs."),

            K("endlessroad", "Endless Road", Branch.Wanderer,
              "+40% stamina regeneration.\nDrawback: -100 carry weight.",
              "Travel light. Travel forever."),

            // ---------------------------------------------------------------- Artisan
            M("Pickaxes", Branch.Artisan, 12), M("Wood Cutting", Branch.Artisan, 13),
            M("Fishing",  Branch.Artisan, 104), M("Cooking", Branch.Artisan, 105),
            M("Farming",  Branch.Artisan, 106), M("Crafting", Branch.Artisan, 107),

            P("deeppockets", "Deep Pockets", Branch.Artisan, 1, "+50 carry weight.", "BeltStrength",
              "Carry the world on your back.", ranks: 1),
            P("buildersease","Builder's Ease",Branch.Artisan, 2, "Building and repairing cost 30% less stamina.", "Hammer",
              "The hammer remembers the work.", ranks: 1),
            P("hearthkeeper","Hearthkeeper", Branch.Artisan, 3, "Food lasts 25% longer.", "CookedMeat",
              "A full belly lasts the long night.", ranks: 1),
            P("quickstudy",  "Quick Study",  Branch.Artisan, 1, "+5% XP for every branch per rank.", null,
              "Every task teaches the willing.", ranks: 3),
            P("minersgrit",  "Miner's Grit", Branch.Artisan, 2, "Pickaxe swings cost 15% less stamina per rank.", null,
              "The mountain yields to the patient.", ranks: 2),
            P("hardworker",  "Hard Worker",  Branch.Artisan, 3, "+15% stamina regeneration.", null,
              "Rest is for the dead.", ranks: 1),

            A("tirelesstoil","Tireless Toil", Branch.Artisan,
              "For 30 s chopping, mining, building and repairing cost no stamina.\nCooldown 3 min.",
              "Work until the work is done."),

            K("homesteader", "Homesteader", Branch.Artisan,
              "+100 carry weight, +25% XP for every branch.\nDrawback: you take 25% more damage.",
              "Build the hall. Let others hold the shield wall."),
        };

        /// <summary>
        /// Built with ToDictionary, which throws on a repeated key. A duplicate id therefore fails
        /// the class's static initialisation instead of quietly hiding one node.
        /// </summary>
        public static readonly Dictionary<string, Node> ById =
            Nodes.ToDictionary(n => n.Id);

        /// <summary>
        /// Only masteries are keyed here, by game skill number. Perks, abilities and keystones all
        /// have Skill 0 and would collide.
        /// </summary>
        public static readonly Dictionary<int, Node> BySkill =
            Nodes.Where(n => n.IsMastery).ToDictionary(n => n.Skill);
    }
}
