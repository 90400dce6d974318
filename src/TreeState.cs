/*
 * Holds a player's skill-tree progress as plain data and turns it to and from a single text
 * string, with helpers for version comparison, icon sprites and localized text. TreeState tracks
 * per-branch XP and earned points, ranks bought per node, claimed milestone keys and free points.
 * AddXp turns XP into points, CanSpend and Spend gate purchases, and Serialize and Parse
 * round-trip the whole state. Icons slices a texture atlas embedded in the assembly the first time
 * a sprite is requested. L fills English and Russian tables, registers them with Jotunn's
 * localization under an "sd_" prefix, and T looks text up with an English fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace SkillDrasil
{
    // ================================================================================
    // Pure state. No Unity types.
    // ================================================================================
    public sealed class TreeState
    {
        /// <summary>
        /// Leftover XP per branch, indexed by (int)Branch. AddXp subtracts the cost of every point
        /// it grants, so after a call this holds only the remainder toward the next point.
        /// </summary>
        public readonly float[] Xp = new float[Branches];
        /// <summary>
        /// Points earned per branch over the character's life. Spending never lowers this; unspent
        /// points are derived as Earned minus Spent, which is why Respec only has to clear Ranks.
        /// </summary>
        public readonly int[] Earned = new int[Branches];
        /// <summary>
        /// Node id to rank bought; an absent id means rank 0. Spent and Keystone index TreeDef.ById
        /// with these keys and would throw on an unknown id, so Parse drops ids TreeDef does not
        /// know.
        /// </summary>
        public readonly Dictionary<string, int> Ranks = new Dictionary<string, int>();
        /// <summary>
        /// Milestone keys already paid. Each distinct key adds exactly one free point through
        /// Claim.
        /// </summary>
        public readonly HashSet<string> Claimed = new HashSet<string>();
        /// <summary>
        /// Free points earned in total. Free points spent are never stored; FreeAvailable infers
        /// them from branch overspending.
        /// </summary>
        public int FreeEarned;

        /// <summary>
        /// Returns 0 for ids never bought as well as for unknown ids.
        /// </summary>
        public int Rank(string id) => Ranks.TryGetValue(id, out var r) ? r : 0;
        /// <summary>
        /// Recomputed by scanning every bought rank on each call, so the result always matches
        /// Ranks with no cached total to keep in sync.
        /// </summary>
        public int Spent(Branch b) => Ranks.Where(kv => TreeDef.ById[kv.Key].Branch == b).Sum(kv => kv.Value);

        /// <summary>
        /// Clamped at zero: once a branch has spent more than it earned, the excess came from free
        /// points and is charged in FreeAvailable, not here.
        /// </summary>
        public int BranchAvailable(Branch b) => Math.Max(0, Earned[(int)b] - Spent(b));
        public int FreeAvailable
        {
            get
            {
                // Sums, per branch, only the ranks bought beyond that branch's own points.
                // Example: branch 0 earned 3 and spent 5, branch 1 earned 2 and spent 0,
                // FreeEarned 4; over is 2 and 2 free points remain. Branch 1's unspent points do
                // not offset branch 0. The result can be negative, so callers compare with <= 0.
                var over = 0;
                for (var i = 0; i < Branches; i++) over += Math.Max(0, Spent((Branch)i) - Earned[i]);
                return FreeEarned - over;
            }
        }

        // Cost of the next point: firstXp * (earned + 1)^exponent.
        public static float PointCost(int earned, float firstXp, float exponent)
            => firstXp * (float)Math.Pow(earned + 1, exponent);

        /// <summary>
        /// Adds XP to one branch and grants as many points as it now covers, each at the rising
        /// PointCost. Example with firstXp 100, exponent 1.5, Earned 0, Xp 0 and amount 400: the
        /// first point costs 100 (Xp 300, Earned 1), the second costs about 282.8 (Xp about 17.2,
        /// Earned 2), the third costs about 519.6, so the loop stops and returns 2.
        /// </summary>
        public int AddXp(Branch b, float amount, float firstXp, float exponent)
        {
            var i = (int)b;
            var points = 0;
            // Bad or non-positive amounts are refused before Xp is touched, so one NaN cannot
            // poison the stored total.
            if (float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f) return 0;
            Xp[i] += amount;
            while (true)
            {
                var p = PointCost(Earned[i], firstXp, exponent);
                // The loop continues only while the cost is positive and finite. A cost of 0 would
                // always be covered and loop forever, and an infinite or NaN cost from extreme
                // settings would never be met, so both end the loop.
                if (!(p > 0f && !float.IsInfinity(p) && Xp[i] >= p)) break;
                Xp[i] -= p;
                Earned[i]++;
                points++;
            }
            return points;
        }

        /// <summary>
        /// Id of the first learned keystone, or null when none is learned. CanSpend allows only one
        /// keystone, so normally at most one id matches and dictionary order does not matter.
        /// </summary>
        public string Keystone => Ranks.Keys.FirstOrDefault(id => Ranks[id] > 0 && TreeDef.ById[id].IsKeystone);

        public Block CanSpend(string id) => CanSpend(id, out _);

        // Why a node can't be bought. Checks in the player's reading order, so when
        // more than one applies they see the cost shortfall, the likelier problem.
        public Block CanSpend(string id, out int need)
        {
            // Throws KeyNotFoundException for an id TreeDef does not define.
            var n = TreeDef.ById[id];
            var next = Rank(id) + 1;
            // Set before any return so every caller gets the requirement for the next rank, even
            // when the node is maxed or otherwise blocked.
            need = n.RequiredSpent(next);
            if (Rank(id) >= n.MaxRank) return Block.Maxed;
            if (Spent(n.Branch) < need) return Block.NeedSpent;
            // An active ability needs at least one tier 1 node of its own branch learned first.
            if (n.IsAbility && !TreeDef.Nodes.Any(p => p.Branch == n.Branch && p.Tier == 1 && Rank(p.Id) > 0))
                return Block.NeedPerk;
            // Only a first purchase is blocked, so a keystone the player already owns can still
            // rank up while Keystone is non-null.
            if (n.IsKeystone && Rank(id) == 0 && Keystone != null) return Block.KeystoneTaken;
            // Blocked only when both pools are empty: the branch's own points and free points.
            if (BranchAvailable(n.Branch) == 0 && FreeAvailable <= 0) return Block.NoPoints;
            return Block.None;
        }

        // Branch points before free ones.
        public bool Spend(string id)
        {
            // Spend does not record which pool paid. BranchAvailable and FreeAvailable recompute
            // from totals, so a rank beyond the branch's Earned count is charged to free points
            // automatically.
            if (CanSpend(id) != Block.None) return false;
            Ranks[id] = Rank(id) + 1;
            return true;
        }

        /// <summary>
        /// FreeEarned and Claimed are untouched too, so free points spent on ranks come back along
        /// with branch points.
        /// </summary>
        public void Respec() => Ranks.Clear();   // keeps xp and earned: the refund restores exactly what was spent

        public void LoseXp(float factor)
        {
            // The factor is clamped to [0, 1] and is the share lost. Example: 0.25 keeps 75% of
            // each branch's progress. Earned points are never reduced here.
            var f = 1f - Math.Max(0f, Math.Min(1f, factor));
            for (var i = 0; i < Branches; i++) Xp[i] *= f;
        }

        // Claims and free points survive, so milestones are not paid twice.
        public void Wipe()
        {
            // Only branch XP, earned points and ranks reset. Afterwards FreeAvailable equals
            // FreeEarned, because no branch can be overspent.
            Array.Clear(Xp, 0, Branches);
            Array.Clear(Earned, 0, Branches);
            Ranks.Clear();
        }

        public bool Claim(string key)
        {
            // HashSet.Add returns false for a key already claimed, so repeating a milestone grants
            // nothing.
            if (!Claimed.Add(key)) return false;
            FreeEarned++;
            return true;
        }

        public static TreeState Migrate(IEnumerable<KeyValuePair<int, float>> vanillaLevels)
        {
            // The new state starts with no XP, ranks, claims or free points; only Earned is
            // filled.
            var s = new TreeState();
            // Each vanilla skill that maps to a tree node adds its level divided by LevelsPerRank,
            // truncated, to that node's branch. Skills in the same branch add up, and skills with
            // no node are ignored. Example, if LevelsPerRank were 10: level 37 adds 3 points.
            foreach (var kv in vanillaLevels)
                if (TreeDef.BySkill.TryGetValue(kv.Key, out var node)) s.Earned[(int)node.Branch] += (int)(kv.Value / TreeDef.LevelsPerRank);
            return s;
        }

        public const string Key = "SkillDrasil";
        /// <summary>
        /// Written as the first field; Parse rejects any other value, so a layout change must bump
        /// this.
        /// </summary>
        const string Format = "1";
        /// <summary>
        /// Sizes the Xp and Earned arrays and is the exact count Parse demands in each list.
        /// </summary>
        const int Branches = 5;

        public string Serialize()
        {
            // Invariant culture keeps '.' as the decimal mark on every locale, which matters
            // because ',' separates list items. "R" round-trips floats so the parsed Xp equals the
            // saved one.
            var inv = CultureInfo.InvariantCulture;
            // Six '|' fields: format, XP list, earned list, free points, id:rank pairs and claim
            // keys. Node ids and claim keys must not contain '|', ',' or ':', or the layout no
            // longer splits back correctly.
            return string.Join("|", Format,
                string.Join(",", Xp.Select(x => x.ToString("R", inv))),
                string.Join(",", Earned),
                FreeEarned.ToString(inv),
                string.Join(",", Ranks.Select(kv => kv.Key + ":" + kv.Value)),
                string.Join(",", Claimed));
        }

        // null on damage or version mismatch.
        public static TreeState Parse(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            // A wrong field count or format value means the save is refused as a whole instead of
            // being read partly.
            var f = raw.Split('|');
            if (f.Length != 6 || f[0] != Format) return null;
            var inv = CultureInfo.InvariantCulture;
            try
            {
                var s = new TreeState();
                var xp = f[1].Split(','); var ea = f[2].Split(',');
                // Both lists must hold exactly one value per branch, or the state is refused.
                if (xp.Length != Branches || ea.Length != Branches) return null;
                for (var i = 0; i < Branches; i++)
                {
                    s.Xp[i] = float.Parse(xp[i], inv);
                    s.Earned[i] = int.Parse(ea[i], inv);
                }
                s.FreeEarned = int.Parse(f[3], inv);
                // RemoveEmptyEntries matters because splitting an empty field yields one empty
                // string, which would otherwise be treated as a malformed pair.
                foreach (var kv in f[4].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var p = kv.Split(':');
                    // Malformed pairs and ids unknown to TreeDef are skipped, not fatal. Ranks
                    // above the node's MaxRank are cut down to it.
                    if (p.Length == 2 && TreeDef.ById.TryGetValue(p[0], out var n))
                        s.Ranks[p[0]] = Math.Min(n.MaxRank, int.Parse(p[1], inv));
                }
                // Claim keys are read as-is; duplicates collapse in the set.
                foreach (var c in f[5].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) s.Claimed.Add(c);
                return s;
            }
            catch (FormatException) { return null; }
            catch (OverflowException) { return null; }
        }
    }

    public static class VersionUtil
    {
        /// <summary>
        /// Strips leading 'v' or 'V' from the tag, then compares as System.Version. Example:
        /// "v1.2.0" against "1.1.9" is true. Equal versions, a null tag or a text Version cannot
        /// parse (such as a bare "2") give false.
        /// </summary>
        public static bool IsNewer(string tag, string current)
            => Version.TryParse(tag?.TrimStart('v', 'V'), out var latest)
               && Version.TryParse(current, out var installed)
               && latest > installed;
    }

    // Sprites sliced from the embedded atlas.
    internal static class Icons
    {
        /// <summary>
        /// Null until the first Get, which builds every sprite in one pass.
        /// </summary>
        static Dictionary<string, Sprite> sprites;

        public static Sprite Get(string name)
        {
            // The atlas is loaded on first use, not at startup.
            if (sprites == null) Load();
            if (sprites.TryGetValue(name, out var s)) return s;
            // An unknown name logs a warning on every call and returns null, so callers must cope
            // with a null sprite.
            Plugin.Log.LogWarning("Missing icon '" + name + "'");
            return null;
        }

        static void Load()
        {
            sprites = new Dictionary<string, Sprite>();
            var asm = typeof(Icons).Assembly;
            byte[] png;
            string[] atlas;
            // The resource names must match the embedded names exactly. A missing resource makes
            // the stream null, and the copy then throws.
            using (var s = asm.GetManifestResourceStream("SkillDrasil.atlas.png"))
            using (var ms = new MemoryStream()) { s.CopyTo(ms); png = ms.ToArray(); }
            using (var r = new StreamReader(asm.GetManifestResourceStream("SkillDrasil.atlas.txt")))
                atlas = r.ReadToEnd().Split('\n');

            // The 2x2 size is replaced when the PNG is decoded. The true argument asks for
            // mipmaps, which the trilinear filter below samples.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "SkillDrasilAtlas" };
            // Resolves the three-parameter LoadImage overload by signature at run time and calls
            // it statically. Passing false for the last argument keeps the texture readable after
            // loading.
            typeof(ImageConversion).GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })
                .Invoke(null, new object[] { tex, png, false });
            tex.filterMode = FilterMode.Trilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            // The first line holds the cell size in pixels and the number of columns, separated by
            // a space.
            var header = atlas[0].Split(' ');
            var size = int.Parse(header[0]);
            var cols = int.Parse(header[1]);
            for (var k = 1; k < atlas.Length; k++)
            {
                var name = atlas[k].Trim();
                if (name.Length == 0) continue;
                var i = (k - 1) % cols;
                var j = (k - 1) / cols;
                // Unity texture coordinates start at the bottom-left, so row j counted from the
                // top sits at height - (j + 1) * size. Example: height 512, size 64, row 1 gives y
                // = 384.
                var rect = new Rect(i * size, tex.height - (j + 1) * size, size, size);
                // Centered pivot at 100 pixels per unit.
                var sp = Sprite.Create(tex, rect, new Vector2(0.5f, 0.5f), 100f);
                sp.name = name;
                // If a name appears twice, the later cell replaces the earlier one.
                sprites[name] = sp;
            }
        }
    }

    internal static class L
    {
        /// <summary>
        /// Keys carry no prefix here. Branch, name, effect and lore entries are added by Register
        /// from TreeDef, and T falls back to this table when the game has no text.
        /// </summary>
        static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            ["free"] = "Free points: {0}",
            ["severed_banner"] = "Severed Roots: masteries -1 rank, tier 3 perks and keystone off",
            ["close"] = "Close",
            ["branch_kind"] = "Branch",
            ["branch_help"] = "This branch's skills earn its points.\nBosses and new biomes give free points.",
            ["hover_help"] = "Hover a node for details, click to select.",
            ["kind_mastery"] = "Mastery  ·  {0}",
            ["kind_perk"] = "Tier {0} perk  ·  {1}",
            ["kind_keystone"] = "Keystone  ·  {0}",
            ["kind_ability"] = "Active ability  ·  {0}",
            ["ability_key"] = "Learned. Cast with {0}",
            ["ability_cooldown"] = "{0} is ready in {1} s",
            ["ability_no_targets"] = "No enemies nearby",
            ["block_perk"] = "Learn a tier 1 perk of this branch first",
            ["hud_points"] = "SkillDrasil: {0} points to spend  [{1}]",
            ["tip_learn"] = "Click, then Learn  ({0} → {1})",
            ["tip_maxed"] = "Fully learned",
            ["other_skills"] = "Other skills",
            ["other_help"] = "Skills added by other mods are not part of the tree. They level up the vanilla way.",
            ["other_level"] = "Level {0}",
            ["rank_of"] = "Rank {0} / {1}",
            ["block_keystone"] = "Only one keystone. Use a Rune of Forgetting to choose again",
            ["mastery_effect"] = "+{0} {1} skill levels per rank.",
            ["level_max"] = "Level {0} (max)",
            ["level_next"] = "Level {0}  →  {1} at rank {2}",
            ["learned"] = "Learned",
            ["learned_inactive"] = "Learned (inactive: Severed Roots)",
            ["not_learned"] = "Not learned",
            ["ready"] = "Ready to learn",
            ["click_select"] = "click to select",
            ["learn_branch"] = "Learn ({0} point)",
            ["learn_free"] = "Learn (free point)",
            ["branch_line"] = "{0}:  {1} unspent  ·  {2} spent",
            ["xp"] = "{0} / {1} XP to next point",
            ["block_maxed"] = "Maxed",
            ["block_need"] = "Needs {0} points spent in {1}",
            ["block_none"] = "No points available",
            ["msg_point"] = "{0} point earned ({1} unspent)",
            ["msg_milestone"] = "Milestone reached! Free points +{0}",
            ["msg_severed"] = "Your roots are severed: branch XP lost",
            ["msg_wither"] = "Your tree withers: all branch points lost",
            ["msg_migrated"] = "SkillDrasil: {0} points granted from your old skills. Press {1}.",
            ["msg_respec"] = "Your roots are unbound. All points refunded.",
            ["se_severed"] = "Severed Roots",
            ["se_severed_tip"] = "Masteries count one rank lower. Tier 3 perks and your keystone are inactive.",
            ["item_rune"] = "Rune of Forgetting",
            ["item_rune_desc"] = "Consume to refund every point spent in your SkillDrasil tree.",
            ["update"] = "SkillDrasil {0} available - click to open",
        };

        /// <summary>
        /// Unlike English, this table spells out branch and node texts directly, so it does not
        /// depend on TreeDef.
        /// </summary>
        static readonly Dictionary<string, string> Russian = new Dictionary<string, string>
        {
            ["free"] = "Свободные очки: {0}",
            ["severed_banner"] = "Подрубленные корни: мастерство −1 ранг, перки 3-го уровня и камень отключены",
            ["close"] = "Закрыть",
            ["branch_kind"] = "Ветвь",
            ["branch_help"] = "Навыки ветви приносят её очки.\nБоссы и новые биомы дают свободные очки.",
            ["hover_help"] = "Наведите на узел — подробности, нажмите — выбор.",
            ["kind_mastery"] = "Мастерство  ·  {0}",
            ["kind_perk"] = "Перк {0}-го уровня  ·  {1}",
            ["kind_keystone"] = "Краеугольный камень  ·  {0}",
            ["kind_ability"] = "Активная способность  ·  {0}",
            ["ability_key"] = "Изучено. Применение: {0}",
            ["ability_cooldown"] = "«{0}» будет готово через {1} с",
            ["ability_no_targets"] = "Рядом нет врагов",
            ["block_perk"] = "Сначала изучите перк 1-го уровня этой ветви",
            ["name_warcry"] = "Боевой клич",
            ["effect_warcry"] = "Вы и союзники в радиусе 15 м наносите на 20% больше урона 15 с.\nПерезарядка 2 мин.",
            ["lore_warcry"] = "Один голос — и строй устоит.",
            ["name_huntersmark"] = "Метка охотника",
            ["effect_huntersmark"] = "Враги в радиусе 25 м получают на 25% больше урона от всех 15 с.\nПерезарядка 90 с.",
            ["lore_huntersmark"] = "Укажи — и стая последует.",
            ["name_volvaschant"] = "Песнь вёльвы",
            ["effect_volvaschant"] = "Стоит 30 эйтра. Вы и союзники в радиусе 15 м восстанавливаете 40% здоровья за 10 с.\nПерезарядка 2 мин.",
            ["lore_volvaschant"] = "Старые песни лечат то, что порвала сталь.",
            ["name_galestep"] = "Шаг бури",
            ["effect_galestep"] = "Восстанавливает 50% выносливости, +20% к скорости на 8 с.\nПерезарядка 60 с.",
            ["lore_galestep"] = "Одолжи у бури её ноги.",
            ["name_tirelesstoil"] = "Неустанный труд",
            ["effect_tirelesstoil"] = "30 с рубка, добыча, строительство и ремонт не тратят выносливость.\nПерезарядка 3 мин.",
            ["lore_tirelesstoil"] = "Работай, пока работа не сделана.",
            ["hud_points"] = "SkillDrasil: очков к распределению: {0}  [{1}]",
            ["tip_learn"] = "Нажмите, затем «Изучить»  ({0} → {1})",
            ["tip_maxed"] = "Изучено полностью",
            ["other_skills"] = "Другие навыки",
            ["other_help"] = "Навыки из других модов не входят в древо и растут по-обычному.",
            ["other_level"] = "Уровень {0}",
            ["rank_of"] = "Ранг {0} / {1}",
            ["block_keystone"] = "Камень может быть только один. Руна забвения позволит выбрать заново",
            ["mastery_effect"] = "+{0} к уровню навыка «{1}» за ранг.",
            ["level_max"] = "Уровень {0} (макс.)",
            ["level_next"] = "Уровень {0}  →  {1} на ранге {2}",
            ["learned"] = "Изучено",
            ["learned_inactive"] = "Изучено (неактивно: подрубленные корни)",
            ["not_learned"] = "Не изучено",
            ["ready"] = "Можно изучить",
            ["click_select"] = "нажмите, чтобы выбрать",
            ["learn_branch"] = "Изучить (очко ветви «{0}»)",
            ["learn_free"] = "Изучить (свободное очко)",
            ["branch_line"] = "{0}:  свободно {1}  ·  потрачено {2}",
            ["xp"] = "{0} / {1} опыта до следующего очка",
            ["block_maxed"] = "Максимум",
            ["block_need"] = "Нужно потратить в ветви «{1}» очков: {0}",
            ["block_none"] = "Нет доступных очков",
            ["msg_point"] = "Получено очко ветви «{0}» (свободно: {1})",
            ["msg_milestone"] = "Веха пройдена! Свободные очки +{0}",
            ["msg_severed"] = "Ваши корни подрублены: часть опыта ветвей потеряна",
            ["msg_wither"] = "Ваше древо увядает: все очки ветвей потеряны",
            ["msg_migrated"] = "SkillDrasil: за прежние навыки начислено очков: {0}. Нажмите {1}.",
            ["msg_respec"] = "Ваши корни освобождены. Все очки возвращены.",
            ["se_severed"] = "Подрубленные корни",
            ["se_severed_tip"] = "Мастерство считается на один ранг ниже. Перки 3-го уровня и краеугольный камень неактивны.",
            ["item_rune"] = "Руна забвения",
            ["item_rune_desc"] = "Используйте, чтобы вернуть все очки, потраченные в древе SkillDrasil.",
            ["update"] = "Доступна SkillDrasil {0} — нажмите, чтобы открыть",
            ["branch_0"] = "Воин",
            ["branch_1"] = "Охотник",
            ["branch_2"] = "Сейд",
            ["branch_3"] = "Странник",
            ["branch_4"] = "Ремесленник",
            ["branchlore_0"] = "Сталь, щит и воля выстоять.",
            ["branchlore_1"] = "Терпение, тишина и точный удар.",
            ["branchlore_2"] = "Колдовство эйтра, искусство вёльвы.",
            ["branchlore_3"] = "Ветер за спиной, небо под ногами.",
            ["branchlore_4"] = "Руки, что создают мир.",
            ["name_shieldwall"] = "Стена щитов",
            ["effect_shieldwall"] = "Блок расходует на 25% меньше выносливости.",
            ["lore_shieldwall"] = "Сомкнуть щиты. Держать строй.",
            ["name_berserkgang"] = "Берсеркганг",
            ["effect_berserkgang"] = "При здоровье ниже 30%: +20% к урону в ближнем бою.",
            ["lore_berserkgang"] = "Ярость медвежьей шкуры просыпается, когда течёт кровь.",
            ["name_riposte"] = "Ответный удар",
            ["effect_riposte"] = "Парирование на 30% сильнее.",
            ["lore_riposte"] = "Обрати их силу против них.",
            ["name_silentdeath"] = "Тихая смерть",
            ["effect_silentdeath"] = "Скрытные атаки наносят на 50% больше бонусного урона.",
            ["lore_silentdeath"] = "Бей, прежде чем тебя заметят.",
            ["name_steadyaim"] = "Твёрдая рука",
            ["effect_steadyaim"] = "+15% к урону луков и арбалетов, пока вы пригнулись.",
            ["lore_steadyaim"] = "Вдох. Колено. Выстрел.",
            ["name_fletcher"] = "Бережливый стрелок",
            ["effect_fletcher"] = "Шанс 25% не потратить боеприпас.",
            ["lore_fletcher"] = "Хороший охотник ничего не тратит зря.",
            ["name_eitrwell"] = "Источник эйтра",
            ["effect_eitrwell"] = "+25% к восстановлению эйтра.",
            ["lore_eitrwell"] = "Пей из колодца под корнями.",
            ["name_focusedmind"] = "Ясный разум",
            ["effect_focusedmind"] = "Все затраты эйтра на 20% меньше.",
            ["lore_focusedmind"] = "Спокойный разум тратит меньше себя.",
            ["name_arcanesurge"] = "Всплеск сейда",
            ["effect_arcanesurge"] = "+15% к урону магией стихий и крови.",
            ["lore_arcanesurge"] = "Пусть эйтр горит ярко.",
            ["name_fleetfoot"] = "Быстроногий",
            ["effect_fleetfoot"] = "Бег расходует на 20% меньше выносливости.",
            ["lore_fleetfoot"] = "Дорога длинна. Твой шаг длиннее.",
            ["name_secondwind"] = "Второе дыхание",
            ["effect_secondwind"] = "Уклонение расходует на 25% меньше выносливости.",
            ["lore_secondwind"] = "Ещё один вдох. Ещё один шаг.",
            ["name_featherfall"] = "Лёгкое падение",
            ["effect_featherfall"] = "Урон от падения на 50% меньше.",
            ["lore_featherfall"] = "Опустись, как лист с кроны Иггдрасиля.",
            ["name_deeppockets"] = "Бездонные карманы",
            ["effect_deeppockets"] = "+50 к переносимому весу.",
            ["lore_deeppockets"] = "Неси мир на своих плечах.",
            ["name_buildersease"] = "Рука мастера",
            ["effect_buildersease"] = "Строительство и ремонт расходуют на 30% меньше выносливости.",
            ["lore_buildersease"] = "Молот помнит работу.",
            ["name_hearthkeeper"] = "Хранитель очага",
            ["effect_hearthkeeper"] = "Еда действует на 25% дольше.",
            ["lore_hearthkeeper"] = "Сытый желудок переживёт долгую ночь.",
            ["name_ironhide"] = "Железная шкура",
            ["effect_ironhide"] = "+3 к броне за ранг.",
            ["lore_ironhide"] = "Шрамы — вторая кольчуга.",
            ["name_battlefervor"] = "Боевой пыл",
            ["effect_battlefervor"] = "Атаки ближнего боя расходуют на 10% меньше выносливости за ранг.",
            ["lore_battlefervor"] = "Битва питает сама себя.",
            ["name_unshaken"] = "Непоколебимый",
            ["effect_unshaken"] = "Вы получаете на 40% меньше ошеломления.",
            ["lore_unshaken"] = "Корни глубоки. Дуб не падает.",
            ["name_bearshirt"] = "Медвежья рубаха",
            ["effect_bearshirt"] = "+30% к урону в ближнем бою.\nНедостаток: броня на 40% ниже.",
            ["lore_bearshirt"] = "Сбрось кольчугу. Стань медведем.",
            ["name_shadowstep"] = "Шаг тени",
            ["effect_shadowstep"] = "Скрытное передвижение расходует на 20% меньше выносливости за ранг.",
            ["lore_shadowstep"] = "Двигайся, как движется туман.",
            ["name_keeneye"] = "Зоркий глаз",
            ["effect_keeneye"] = "+5% к урону луков и арбалетов за ранг.",
            ["lore_keeneye"] = "Глаз ястреба ничего не упускает.",
            ["name_ghost"] = "Призрак",
            ["effect_ghost"] = "При скрытном передвижении вас на 50% труднее заметить.",
            ["lore_ghost"] = "Был здесь — и исчез.",
            ["name_lonewolf"] = "Одинокий волк",
            ["effect_lonewolf"] = "+30% к урону луков, арбалетов и ножей.\nНедостаток: остальное оружие ближнего боя наносит на 30% меньше.",
            ["lore_lonewolf"] = "Ни братьев по щиту. Ни пощады.",
            ["name_vigor"] = "Сила вёльвы",
            ["effect_vigor"] = "+15% к восстановлению здоровья за ранг.",
            ["lore_vigor"] = "Провидица переживёт воина.",
            ["name_galdr"] = "Гальдр",
            ["effect_galdr"] = "+5% к урону магией стихий и крови за ранг.",
            ["lore_galdr"] = "Пой руны — и они ответят.",
            ["name_runeward"] = "Рунный оберег",
            ["effect_runeward"] = "Сопротивление огню, холоду и молнии.",
            ["lore_runeward"] = "Вырезанные на коже, руны сдерживают бурю.",
            ["name_volvasoath"] = "Клятва вёльвы",
            ["effect_volvasoath"] = "+30% к урону магией, +25% к восстановлению эйтра.\nНедостаток: оружие наносит на 30% меньше урона.",
            ["lore_volvasoath"] = "Отложи клинок. Возьми посох навсегда.",
            ["name_sealborn"] = "Рождённый тюленем",
            ["effect_sealborn"] = "Плавание расходует на 20% меньше выносливости за ранг.",
            ["lore_sealborn"] = "Фьорд — всего лишь ещё одна дорога.",
            ["name_springstep"] = "Пружинистый шаг",
            ["effect_springstep"] = "Прыжки расходуют на 10% меньше выносливости за ранг.",
            ["lore_springstep"] = "Перепрыгни ручей. Перепрыгни стену.",
            ["name_windrunner"] = "Бегущий с ветром",
            ["effect_windrunner"] = "+8% к скорости передвижения.",
            ["lore_windrunner"] = "Обгони бурю.",
            ["name_endlessroad"] = "Бесконечный путь",
            ["effect_endlessroad"] = "+40% к восстановлению выносливости.\nНедостаток: −100 к переносимому весу.",
            ["lore_endlessroad"] = "Путешествуй налегке. Путешествуй вечно.",
            ["name_quickstudy"] = "Быстрый ученик",
            ["effect_quickstudy"] = "+5% к опыту всех ветвей за ранг.",
            ["lore_quickstudy"] = "Каждое дело учит того, кто готов учиться.",
            ["name_minersgrit"] = "Хватка рудокопа",
            ["effect_minersgrit"] = "Удары киркой расходуют на 15% меньше выносливости за ранг.",
            ["lore_minersgrit"] = "Гора уступает терпеливым.",
            ["name_hardworker"] = "Трудяга",
            ["effect_hardworker"] = "+15% к восстановлению выносливости.",
            ["lore_hardworker"] = "Отдыхать будем в Вальхалле.",
            ["name_homesteader"] = "Хозяин усадьбы",
            ["effect_homesteader"] = "+100 к переносимому весу, +25% к опыту всех ветвей.\nНедостаток: вы получаете на 25% больше урона.",
            ["lore_homesteader"] = "Построй чертог. Пусть другие держат стену щитов.",
        };

        public static void Register()
        {
            // Mutates the static English table, so Register must run before T can fall back to
            // node texts; running it again just overwrites the same keys.
            for (var i = 0; i < TreeDef.BranchNames.Length; i++)
            {
                English["branch_" + i] = TreeDef.BranchNames[i];
                English["branchlore_" + i] = TreeDef.BranchLore[i];
            }
            foreach (var node in TreeDef.Nodes)
            {
                // Masteries are skipped because Name and Effect build their text from the vanilla
                // skill name and LevelsPerRank.
                if (node.IsMastery) continue;
                English["name_" + node.Id] = node.Name;
                English["effect_" + node.Id] = node.Effect;
                English["lore_" + node.Id] = node.Lore;
            }
            // Both tables are added with the "sd_" prefix that T puts in front of every lookup.
            var loc = LocalizationManager.Instance.GetLocalization();
            var eng = "English"; loc.AddTranslation(ref eng, Prefixed(English));
            var rus = "Russian"; loc.AddTranslation(ref rus, Prefixed(Russian));
        }

        static Dictionary<string, string> Prefixed(Dictionary<string, string> d)
        {
            var r = new Dictionary<string, string>();
            // The prefix keeps these keys apart from the game's own localization tokens.
            foreach (var kv in d) r["sd_" + kv.Key] = kv.Value;
            return r;
        }

        /// <summary>
        /// Falls back to "English" while the game's Localization instance does not exist yet.
        /// </summary>
        public static string Language => Localization.instance?.GetSelectedLanguage() ?? "English";

        public static string T(string key, params object[] args)
        {
            // A null, empty or '['-prefixed result counts as a miss: then the English table is
            // tried, and finally the raw key itself is returned.
            var s = Localization.instance?.Localize("$sd_" + key);
            if (string.IsNullOrEmpty(s) || s[0] == '[') English.TryGetValue(key, out s);
            s = s ?? key;
            // string.Format runs only when arguments are given. Example: T("free", 3) gives "Free
            // points: 3" in English.
            return args.Length == 0 ? s : string.Format(s, args);
        }

        /// <summary>
        /// Branch text is keyed by the branch's integer value, matching the keys Register writes.
        /// </summary>
        public static string Branch(Branch b) => T("branch_" + (int)b);
        public static string BranchLore(Branch b) => T("branchlore_" + (int)b);

        public static string Name(Node n)
        {
            // A mastery uses the game's own "$skill_" name for its skill type, lowercased. If that
            // does not resolve, it falls back to the node's Name.
            if (!n.IsMastery) return T("name_" + n.Id);
            var vanilla = Localization.instance?.Localize(
                "$skill_" + ((Skills.SkillType)n.Skill).ToString().ToLowerInvariant());
            return string.IsNullOrEmpty(vanilla) || vanilla[0] == '[' ? n.Name : vanilla;
        }

        /// <summary>
        /// Mastery effect text always states TreeDef.LevelsPerRank levels per rank.
        /// </summary>
        public static string Effect(Node n) => n.IsMastery ? T("mastery_effect", TreeDef.LevelsPerRank, Name(n)) : T("effect_" + n.Id);
        /// <summary>
        /// Masteries get no lore key from Register, so for them this resolves only if the game or
        /// the English table has one; otherwise T returns the raw key.
        /// </summary>
        public static string Lore(Node n) => T("lore_" + n.Id);

        /// <summary>
        /// Maps a CanSpend result to player text. Block.None and any value not listed read as
        /// "ready".
        /// </summary>
        public static string Reason(Block block, int need, Branch b)
        {
            switch (block)
            {
                case Block.NoPoints: return T("block_none");
                case Block.KeystoneTaken: return T("block_keystone");
                case Block.NeedPerk: return T("block_perk");
                // Needs the count from CanSpend and the node's branch; each language's text places
                // them itself, so Russian names the branch before the count.
                case Block.NeedSpent: return T("block_need", need, Branch(b));
                case Block.Maxed: return T("block_maxed");
            }
            return T("ready");
        }
    }
}
