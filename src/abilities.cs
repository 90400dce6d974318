/*
 * Runs the five active abilities. It registers one timed status effect per ability, watches each
 * frame for the modifier plus a per-branch key, and gives the matching effect to the caster,
 * nearby players or nearby enemies. Each Def ties a tree node id to its cooldown, its visual and
 * sound prefabs and the hash of its registered effect; Register must run before any cast so those
 * hashes are filled in. Cooldowns are stored as absolute ready times keyed by id. The same Tick
 * call that watches keys also redraws the cooldown icons near the bottom-right of the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Configs;

namespace SkillDrasil
{
    // Five active abilities, one per branch. Each applies a status effect that expires
    // via ttl. The key-watch and the cooldown display run in Abilities.Tick(); casting is
    // blocked while any menu is open.
    //
    // Key conflicts: while the modifier is held, Player.UseHotbarItem is skipped.
    internal static class Abilities
    {
        // ids must match the Nodes ids in TreeDef
        private class Def
        {
            /// <summary>
            /// Must equal an ability node id. NodeOf, CooldownOf and Cast look Defs up with First,
            /// which throws when there is no match.
            /// </summary>
            public string Id;
            public string Fx;     // prefab name, resolved at cast time
            /// <summary>
            /// Fx and Sfx both go through PlayFx. A name with no matching prefab is skipped
            /// silently.
            /// </summary>
            public string Sfx;
            /// <summary>
            /// Seconds between casts.
            /// </summary>
            public float  Cooldown;
            /// <summary>
            /// Filled in by Register from "SkillDrasil_" plus Id. Make gives the status effect that
            /// same name, so the status effect manager finds the effect by this hash.
            /// </summary>
            public int    Hash;
        }

        /// <summary>
        /// These cooldowns match the ability texts in TreeDef: 2 min, 90 s, 2 min, 60 s and 3 min.
        /// </summary>
        static readonly Def[] defs = new[]
        {
            new Def { Id = "warcry",       Cooldown = 120f, Fx = "fx_GP_Activation",            Sfx = "sfx_goblinbrute_shout"        },
            new Def { Id = "huntersmark",  Cooldown =  90f, Fx = "fx_guardstone_activate",      Sfx = "sfx_StaffLightning_charge"    },
            new Def { Id = "volvaschant",  Cooldown = 120f, Fx = "vfx_HealthUpgrade",           Sfx = "sfx_greydwarf_shaman_heal"    },
            new Def { Id = "galestep",     Cooldown =  60f, Fx = "vfx_StaminaUpgrade",          Sfx = "sfx_Potion_stamina_Start"     },
            new Def { Id = "tirelesstoil", Cooldown = 180f, Fx = "vfx_Potion_stamina_medium",   Sfx = "sfx_Potion_stamina_Start_lingering" },
        };

        /// <summary>
        /// Radius for War Cry and Völva's Chant; Hunter's Mark uses the wider MarkRange.
        /// </summary>
        const float AllyRange = 15f;
        const float MarkRange = 25f;
        const float ChantEitr = 30f;   // matches the description and the node label
        /// <summary>
        /// Loop bound for the per-branch key array and the slot array. It matches the five values
        /// of Branch.
        /// </summary>
        const int   BranchCount = 5;

        /// <summary>
        /// Maps an ability id to the Time.time at which it can be cast again. An id with no entry
        /// has never been cast and is ready.
        /// </summary>
        static readonly Dictionary<string, float> readyAt = new Dictionary<string, float>();
        /// <summary>
        /// Every effect Make creates, kept so SetIcons can give them sprites once the vanilla
        /// assets have loaded.
        /// </summary>
        static readonly List<StatusEffect> made = new List<StatusEffect>();

        // --------------------------------------------------------------------------
        public static Node NodeOf(Branch b) => TreeDef.Nodes.First(n => n.IsAbility && n.Branch == b);

        public static float CooldownOf(string id) => defs.First(d => d.Id == id).Cooldown;

        public static float Remaining(string id)
        {
            // Clamped so a ready time already passed reads 0. With a ready time of 130, Time.time
            // 100 gives 30 and Time.time 140 gives 0.
            return readyAt.TryGetValue(id, out float t) ? Mathf.Max(0f, t - Time.time) : 0f;
        }

        public static string KeyLabel(Branch b)
        {
            // For example, modifier LeftAlt with key Alpha1 gives "Alt+1".
            return ShortKey(Plugin.AbilityModifier.Value) + "+" + ShortKey(Plugin.AbilityKeys[(int)b].Value);
        }

        static string ShortKey(KeyCode k)
        {
            // Digit keys are consecutive in KeyCode, so subtracting Alpha0 gives the digit: Alpha7
            // becomes 7.
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return (k - KeyCode.Alpha0).ToString();
            if (k == KeyCode.LeftAlt || k == KeyCode.RightAlt)     return "Alt";
            if (k == KeyCode.LeftControl || k == KeyCode.RightControl) return "Ctrl";
            if (k == KeyCode.LeftShift || k == KeyCode.RightShift) return "Shift";
            return k.ToString();
        }

        // --------------------------------------------------------------------------
        public static void Register()
        {
            // Durations match the effect texts in TreeDef: 15, 15, 10, 8 and 30 seconds.
            var ses = new StatusEffect[]
            {
                Make<SE_WarCry>("warcry", 15f),
                Make<SE_Marked>("huntersmark", 15f),
                Make<SE_Chant>("volvaschant", 10f),
                Make<SE_Gale>("galestep", 8f),
                Make<SE_Toil>("tirelesstoil", 30f),
            };
            foreach (var se in ses)
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));

            // Uses the same string Make puts in se.name, so this hash finds the registered effect.
            foreach (var d in defs) d.Hash = ("SkillDrasil_" + d.Id).GetStableHashCode();

            // icons come off vanilla assets
            PrefabManager.OnVanillaPrefabsAvailable += SetIcons;
        }

        static T Make<T>(string id, float ttl) where T : StatusEffect
        {
            T se = ScriptableObject.CreateInstance<T>();
            se.name       = "SkillDrasil_" + id;
            se.m_name     = "$sd_name_" + id;
            se.m_tooltip  = "$sd_effect_" + id;
            se.m_ttl      = ttl;
            made.Add(se);
            return se;
        }

        static void SetIcons()
        {
            // Unsubscribes first, so the icons are assigned once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= SetIcons;
            // Strips the "SkillDrasil_" prefix back to the node id, so each effect uses the same
            // icon key as its tree node.
            foreach (var se in made) se.m_icon = Icons.Get(se.name.Substring("SkillDrasil_".Length));
        }

        // --------------------------------------------------------------------------
        public static bool ModifierHeld => ZInput.GetKey(Plugin.AbilityModifier.Value, false);

        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            // Casting needs a living local player, the modifier held, and no tree, console, text
            // input, menu, focused chat or inventory open. The bar below still refreshes when any
            // of these checks fails.
            if (p && !p.IsDead() && ModifierHeld
                && !TreeUI.IsOpen && !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible()
                && (!Chat.instance || !Chat.instance.HasFocus())
                && !InventoryGui.IsVisible())
            {
                for (int i = 0; i < BranchCount; i++)
                {
                    // GetKeyDown fires once per press, so holding the key does not recast. The
                    // index i doubles as the branch.
                    if (ZInput.GetKeyDown(Plugin.AbilityKeys[i].Value, false))
                        Cast(p, NodeOf((Branch)i));
                }
            }
            // Runs even with no player, which lets UpdateBar hide every slot.
            UpdateBar(p);
        }

        static void Cast(Player p, Node n)
        {
            TreeState st = Tree.For(p);
            // An ability not yet learned does nothing and shows no message.
            if (st == null || st.Rank(n.Id) == 0) return;
            if (Remaining(n.Id) > 0f)
            {
                // On cooldown only a message is shown, with the time rounded up, so 0.2 s left
                // reads 1.
                p.Message(MessageHud.MessageType.TopLeft, L.T("ability_cooldown", L.Name(n), Mathf.CeilToInt(Remaining(n.Id))));
                return;
            }

            Def   def = defs.First(d => d.Id == n.Id);
            Vector3 at = p.transform.position;

            switch (n.Id)
            {
                case "warcry":
                case "volvaschant":
                    if (n.Id == "volvaschant")
                    {
                        // Only the Chant costs eitr. When the player is short, it flashes the bar
                        // and returns before any effect, fx or cooldown.
                        if (!p.HaveEitr(ChantEitr)) { Hud.instance.EitrBarEmptyFlash(); p.Message(MessageHud.MessageType.Center, "$hud_eitrrequired"); return; }
                        p.UseEitr(ChantEitr);
                    }
                    var allies = new List<Player>();
                    // Both cases give the same registered effect to every player within AllyRange.
                    // War Cry's effect raises damage; the Chant's effect heals over time.
                    Player.GetPlayersInRange(at, AllyRange, allies);
                    // resetTime restarts the duration on anyone who already carries the effect.
                    foreach (var a in allies) a.GetSEMan().AddStatusEffect(def.Hash, resetTime: true);
                    break;

                case "huntersmark":
                {
                    int marked = 0;
                    var hits = new List<Character>();
                    Character.GetCharactersInRange(at, MarkRange, hits);
                    foreach (var c in hits)
                    {
                        // Skips the caster, dead characters and anything BaseAI does not count as
                        // an enemy of the caster.
                        if (c == p || c.IsDead() || !BaseAI.IsEnemy(p, c)) continue;
                        c.GetSEMan().AddStatusEffect(def.Hash, resetTime: true);
                        marked++;
                    }
                    // With nothing marked it returns before the fx and the cooldown, so casting at
                    // empty ground uses up no cooldown.
                    if (marked == 0) { p.Message(MessageHud.MessageType.TopLeft, L.T("ability_no_targets")); return; }
                    break;
                }

                case "galestep":
                    // Adds half of max stamina at once, for example 50 of 100. The speed boost
                    // comes from the status effect.
                    p.AddStamina(p.GetMaxStamina() * 0.5f);
                    p.GetSEMan().AddStatusEffect(def.Hash, resetTime: true);
                    break;

                case "tirelesstoil":
                    p.GetSEMan().AddStatusEffect(def.Hash, resetTime: true);
                    break;
            }

            // Reached only by casts that went through. Sound prefabs are played through the same
            // path as visuals.
            PlayFx(def.Fx, p);
            PlayFx(def.Sfx, p);
            // The cooldown starts from now: War Cry cast at Time.time 100 is ready again at 220.
            readyAt[n.Id] = Time.time + def.Cooldown;
            p.Message(MessageHud.MessageType.TopLeft, L.Name(n) + "!");
        }

        static void PlayFx(string prefabName, Player p)
        {
            // The prefab lookup needs the network scene. Without it, or with an unknown name,
            // nothing plays.
            GameObject pf = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (!pf) return;
            // A one-entry EffectList attached to the player's transform, so the effect follows the
            // player.
            var el = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = pf, m_enabled = true, m_attach = true } } };
            el.Create(p.transform.position, p.transform.rotation, p.transform);
        }

        // --------------------------------------------------------------------------
        // cooldown row. Only rank>0 abilities get a slot; the shown slots are packed
        // leftwards from the anchor.
        static readonly Slot[] slots = new Slot[BranchCount];

        class Slot
        {
            public GameObject Root;
            public Image Icon, Sweep;
            public Text Key, Time;
        }

        static void UpdateBar(Player p)
        {
            // No local player or no HUD gives a null state, which hides every slot.
            TreeState st = p && Hud.instance ? Tree.For(p) : null;
            bool show = st != null && !TreeUI.IsOpen && GUIManager.CustomGUIFront && !p.IsDead();

            int shown = 0;
            for (int i = 0; i < BranchCount; i++)
            {
                Node n = NodeOf((Branch)i);
                bool have = show && st.Rank(n.Id) > 0;
                if (!have)
                {
                    // Hidden slots are deactivated rather than destroyed, so they can be shown
                    // again later.
                    if (slots[i] != null && slots[i].Root) slots[i].Root.SetActive(false);
                    continue;
                }
                // Built the first time it is needed, and rebuilt if Unity reports its root
                // destroyed.
                if (slots[i] == null || !slots[i].Root) slots[i] = MakeSlot(n);
                Slot s = slots[i];
                s.Root.SetActive(true);

                // 66 px pitch between slots
                float x = -50f - shown * 66f;
                ((RectTransform)s.Root.transform).anchoredPosition = new Vector2(x, 96f);
                // Only shown slots advance the count, so learned abilities pack with no gaps. From
                // the bottom-right anchor, the first sits at x -50, the next at -116 and the third
                // at -182, all 96 px up.
                shown++;

                float rem = Remaining(n.Id);
                // The fraction of the cooldown left drives the radial shade: 30 s left of 120
                // shades a quarter, and a ready ability shades nothing.
                s.Sweep.fillAmount = rem / CooldownOf(n.Id);
                s.Time.text  = rem > 0f ? Mathf.CeilToInt(rem).ToString() : "";
                // Dim brown while on cooldown, gold when ready.
                s.Icon.color = rem > 0f ? new Color(0.50f, 0.45f, 0.40f) : new Color(1f, 0.74f, 0.28f);
                // Rewritten every frame, so a rebound key shows at once.
                s.Key.text   = KeyLabel((Branch)i);
            }
        }

        static Slot MakeSlot(Node n)
        {
            GUIManager gui = GUIManager.Instance;

            GameObject root = new GameObject("SkillDrasil_" + n.Id, typeof(RectTransform));
            RectTransform rt = (RectTransform)root.transform;
            // Parented under the front GUI canvas and anchored to its bottom-right corner. The
            // offsets in UpdateBar are measured from that corner.
            rt.SetParent(GUIManager.CustomGUIFront.transform, false);
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
            rt.sizeDelta = new Vector2(58, 58);

            Slot s = new Slot { Root = root };
            // Children draw in creation order, so the frame lies underneath and the dark sweep
            // lies over the icon.
            Add("frame", Icons.Get("frame_perk"), 58, Color.white);
            s.Icon  = Add("icon",  Icons.Get(n.Id),        36, Color.white);
            s.Sweep = Add("sweep", Icons.Get("frame_perk"), 52, new Color(0f, 0f, 0f, 0.65f));
            // Radial fill that starts at the top and runs counterclockwise, so the shade shrinks
            // as fillAmount falls.
            s.Sweep.type = Image.Type.Filled;
            s.Sweep.fillMethod = Image.FillMethod.Radial360;
            s.Sweep.fillOrigin = (int)Image.Origin360.Top;
            s.Sweep.fillClockwise = false;

            s.Time = gui.CreateText("", rt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                gui.AveriaSerifBold, 20, Color.white, true, Color.black, 58f, 30f, false).GetComponent<Text>();
            s.Time.alignment = TextAnchor.MiddleCenter;
            // The key label sits 38 px below the slot centre, under the frame.
            s.Key  = gui.CreateText("", rt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -38f),
                gui.AveriaSerifBold, 13, new Color(0.88f, 0.82f, 0.68f), true, Color.black, 80f, 20f, false).GetComponent<Text>();
            s.Key.alignment = TextAnchor.MiddleCenter;

            return s;

            Image Add(string name, Sprite sprite, float size, Color c)
            {
                GameObject o = new GameObject(name, typeof(RectTransform), typeof(Image));
                RectTransform r = (RectTransform)o.transform;
                r.SetParent(rt, false);
                r.sizeDelta = new Vector2(size, size);
                Image img = o.GetComponent<Image>();
                img.sprite = sprite;
                img.color = c;
                // Raycasts are off so the slot images never catch clicks.
                img.raycastTarget = false;
                return img;
            }
        }

        // --------------------------------------------------------------------------
        // while the modifier is held the real hotbar never fires, so number keys bound
        // to abilities don't also use items.
        [HarmonyPatch]
        static class Patches
        {
            /// <summary>
            /// Returning false skips the game's method, but only for the local player while the
            /// modifier is held. Other players, and presses without the modifier, run normally.
            /// </summary>
            [HarmonyPatch(typeof(Player), "UseHotbarItem"), HarmonyPrefix]
            static bool KeepHotbarFree(Player __instance) =>
                __instance != Player.m_localPlayer || !ModifierHeld;
        }
    }

    // ===================================================================================
    // Status effects behind the abilities.
    // ===================================================================================
    class SE_WarCry : StatusEffect
    {
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hit)
        {
            // Scales damage by 1.2, a 20% increase on every attack made by the holder, whatever
            // the skill.
            hit.m_damage.Modify(1.2f);
        }
    }

    class SE_Marked : StatusEffect
    {
        /// <summary>
        /// Scales each hit the marked character takes by 1.25, whoever the attacker is.
        /// </summary>
        public override void OnDamaged(HitData hit, Character attacker) => hit.ApplyModifier(1.25f);
    }

    class SE_Chant : StatusEffect
    {
        public override void UpdateStatusEffect(float dt)
        {
            // Heals 4% of max health per second over the 10 s duration, which totals the 40% in
            // the description. With 200 max health that is 8 per second and 80 in all.
            base.UpdateStatusEffect(dt);
            // only the owner applies the heal
            if (m_character.IsOwner())
                m_character.Heal(m_character.GetMaxHealth() * 0.04f * dt, showText: false);
        }
    }

    class SE_Gale : StatusEffect
    {
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // Adds 20% of the base speed, not of the speed already changed by other effects.
            speed += baseSpeed * 0.20f;
        }
    }

    class SE_Toil : StatusEffect
    {
        public override void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            // A missing character or weapon falls back to None, which leaves the cost unchanged.
            Skills.SkillType skill = (m_character as Humanoid)?.GetCurrentWeapon()?.m_shared.m_skillType ?? Skills.SkillType.None;
            // Only axe and pickaxe swings become free; every other weapon keeps its stamina cost.
            if (skill == Skills.SkillType.Pickaxes || skill == Skills.SkillType.Axes)
                staminaUse = 0f;
        }
        public override void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            staminaUse = 0f;   // building and repairing cost nothing while active
        }
    }
}
