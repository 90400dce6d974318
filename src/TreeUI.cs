/*
 * Draws the skill-tree panel as Unity UI on Jotunn's front GUI layer and keeps it in step with the
 * local player's tree state. Tick is meant to run every frame: it opens or closes the panel on the
 * configured key, keeps the tooltip on the pointer, and refreshes a points hint on the HUD once a
 * second. Open builds the panel once, or again after a language change, then ShowTab clears the
 * left sheet and refills it through BuildTree and BuildNode, recording each node's images in the
 * shared views and roots collections. Refresh then recolours those images and redraws the card
 * from Tree.Local without rebuilding anything. Pointer events on nodes set hovered or selected,
 * and the learn button spends the selected node. Every field is static, and Build must run before
 * ShowTab, Refresh or the tooltip code touch them.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Jotunn.Managers;
using Jotunn.Utils;

namespace SkillDrasil;

/// <summary>
/// The tree panel, built through Jotunn's GUIManager with Valheim's woodpanel, buttons and fonts.
/// A tab per branch; on the left the branch's trunk with its masteries and gated tiers, on the
/// right a card for the hovered or selected node: what it does, what it needs, and a learn button.
///
/// Costs and requirements are checked in <see cref="TreeState"/>; this class draws and passes
/// the learn click on.
/// </summary>
static class TreeUI
{
    /// <summary>
    /// Every rect is anchored at its parent's centre, so each anchoredPosition below is an offset
    /// from that centre.
    /// </summary>
    static readonly Vector2 Mid = new Vector2(0.5f, 0.5f);

    /// <summary>
    /// Learned nodes use Gold, nodes that can be learned now use Pale, and blocked nodes use Dim
    /// and DimFrame; Sap marks a live root or the filled trunk.
    /// </summary>
    static readonly Color Gold = new Color(1.00f, 0.74f, 0.28f);
    static readonly Color Pale = new Color(0.88f, 0.82f, 0.68f);
    static readonly Color Dim = new Color(0.38f, 0.36f, 0.33f);
    static readonly Color DimFrame = new Color(0.6f, 0.6f, 0.6f);
    static readonly Color Bark = new Color(0.28f, 0.20f, 0.13f);
    static readonly Color Sap = new Color(0.95f, 0.62f, 0.18f);
    static readonly Color Good = new Color(0.55f, 0.9f, 0.45f);
    static readonly Color Bad = new Color(1f, 0.45f, 0.4f);
    static readonly Color Shade = new Color(0, 0, 0, 0.4f);

    /// <summary>
    /// TrunkBase and TrunkTop are y offsets on the left sheet, and MaxGate is the spent count that
    /// reaches the top; for example, 6 spent points sit at -140 + 320 × 6/15 = -12.
    /// </summary>
    const float TrunkBase = -140f, TrunkTop = 180f, MaxGate = 15f;

    /// <summary>
    /// Built on the first Open and kept after that; builtLanguage records the language its baked-in
    /// texts were made in.
    /// </summary>
    static GameObject panel;
    static string builtLanguage;
    static RectTransform canvas;
    static Text freeText, severedText;
    static RectTransform trunkFill;
    static Image cardFrame, cardIcon, xpFill;
    static Text cardName, cardKind, cardEffect, cardLore, cardNow, cardReq, branchLine, xpText;
    static Image[] cardPips;
    static Button learn;
    static Text learnLabel;
    /// <summary>
    /// As a static enum field it starts at value 0, so the first open shows branch 0.
    /// </summary>
    static Branch tab;
    /// <summary>
    /// selected is set by a click and outlives hovers and refreshes; hovered lasts only while the
    /// pointer is over a node, and the card prefers it.
    /// </summary>
    static string selected, hovered;
    /// <summary>
    /// True while the left sheet lists other skills, so the card shows help text instead of a node.
    /// </summary>
    static bool showingOther;
    static Button otherButton;
    static RectTransform tooltip;
    static Text tooltipText, hudHint;
    /// <summary>
    /// Counts down in seconds from 0, so the first Tick already updates the hint.
    /// </summary>
    static float hudTimer;

    // What each visible thing is made of, so a refresh can recolour without rebuilding anything.
    class NodeView
    {
        public Image Ring, Frame, Icon;
        public Image[] Pips;
        public Text Label;
    }

    /// <summary>
    /// Node views keyed by node id; cleared whenever the left sheet is torn down, so Refresh never
    /// touches destroyed images.
    /// </summary>
    static readonly Dictionary<string, NodeView> views = new Dictionary<string, NodeView>();
    /// <summary>
    /// Each root line paired with the id of the mastery it leads to, so Refresh can light the line
    /// once that mastery has a rank.
    /// </summary>
    static readonly List<(Image line, string child)> roots = new List<(Image, string)>();
    /// <summary>
    /// One slot per branch, indexed by (int)Branch; every loop in this class assumes exactly five
    /// branches, 0 to 4.
    /// </summary>
    static readonly Button[] tabs = new Button[5];
    static readonly Text[] tabLabels = new Text[5];
    static readonly Image[] tabIcons = new Image[5];

    /// <summary>
    /// Unity's bool check on the object is false both before the panel is built and after it is
    /// destroyed.
    /// </summary>
    public static bool IsOpen => panel && panel.activeSelf;

    public static void Tick()
    {
        // Closing is tested first and opening sits in the else branch, so the key press that
        // closes the panel cannot reopen it in the same frame; the panel also closes once the
        // local player is gone.
        if (IsOpen && (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetKeyDown(Plugin.OpenKey.Value) || !Player.m_localPlayer))
        {
            Close();
        }
        else if (!IsOpen && ZInput.GetKeyDown(Plugin.OpenKey.Value) && CanOpen())
        {
            Open();
        }
        // IsOpen is checked first, so the tooltip is read only after Build has created it.
        if (IsOpen && tooltip.gameObject.activeSelf)
        {
            // The tooltip follows the pointer; anchored to the panel's centre, so offsets read plainly.
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)panel.transform, ZInput.pointerPosition, null, out Vector2 local);
            // The tooltip's pivot is its top-left corner, so this places it 18 pixels right of and
            // below the pointer.
            tooltip.anchoredPosition = local + new Vector2(18f, -18f);
        }

        // Once a second, while the panel is closed, say in one line that there are points to
        // spend and which key opens this tree. Nothing shows when there is nothing to spend or
        // the setting turns it off.
        if ((hudTimer -= Time.deltaTime) <= 0f)
        {
            // The timer keeps running while the panel is open; UpdateHudHint hides the hint in
            // that case.
            hudTimer = 1f;
            UpdateHudHint();
        }
    }

    // How many points the player can still spend anywhere.
    static void UpdateHudHint()
    {
        // With no local player or no HUD, tree stays null, points stay 0 and the hint is hidden
        // below.
        var tree = Player.m_localPlayer && Hud.instance ? Tree.Local : null;
        int points = 0;
        if (tree != null)
        {
            for (int b = 0; b < 5; b++)
            {
                points += tree.BranchAvailable((Branch)b);
            }
            // A negative free count is clamped to 0 so that it cannot cancel out branch points;
            // branches with 2, 0, 1, 0, 0 and free at -1 give 3.
            points += Mathf.Max(0, tree.FreeAvailable);
        }

        // This also waits for CustomGUIFront to exist, since the hint is parented to it.
        if (points <= 0 || IsOpen || !Plugin.ShowPointsHint.Value || !GUIManager.CustomGUIFront)
        {
            if (hudHint)
            {
                hudHint.gameObject.SetActive(false);
            }
            return;
        }

        // Created once and reused; anchored to the screen's bottom-right corner, with its centre
        // 200 pixels left of and 34 above that corner.
        if (!hudHint)
        {
            // A black outline keeps the orange readable over a bright sky.
            hudHint = GUIManager.Instance.CreateText("", GUIManager.CustomGUIFront.transform,
                new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-200f, 34f),
                GUIManager.Instance.AveriaSerifBold, 18, GUIManager.Instance.ValheimOrange, true,
                Color.black, 380f, 30f, false).GetComponent<Text>();
            hudHint.alignment = TextAnchor.LowerRight;
            hudHint.raycastTarget = false;
        }

        hudHint.text = L.T("hud_points", points, Plugin.OpenKey.Value);
        hudHint.gameObject.SetActive(true);
    }

    /// <summary>
    /// The key is ignored while the console, a text input, a menu, focused chat or the inventory is
    /// up, so typing the key there does not open the tree.
    /// </summary>
    static bool CanOpen() => Player.m_localPlayer && !Console.IsVisible() && !TextInput.IsVisible() &&
                             !Menu.IsVisible() && !(Chat.instance && Chat.instance.HasFocus()) && !InventoryGui.IsVisible();

    public static void Open()
    {
        if (Tree.Local == null)
        {
            // With no tree state there is nothing to show, so the panel is not built or shown.
            return;
        }
        // Build bakes localised text into labels and buttons, so a changed language means
        // destroying the panel and building it again.
        if (panel && builtLanguage != L.Language)
        {
            UnityEngine.Object.Destroy(panel);
            panel = null;
        }
        if (!panel)
        {
            Build();
        }
        panel.SetActive(true);
        // Input stays blocked while the panel is open; Close releases it.
        GUIManager.BlockInput(true);
        if (hudHint)
        {
            hudHint.gameObject.SetActive(false);
        }
        // Calling ShowTab on every open rebuilds the left sheet from current state and leaves the
        // other-skills view.
        ShowTab(tab);
    }

    public static void Close()
    {
        // The panel may never have been built; input is still released either way.
        if (panel)
        {
            panel.SetActive(false);
            // The tooltip is hidden with the panel so it cannot come back showing an old node on
            // the next open.
            tooltip.gameObject.SetActive(false);
        }
        GUIManager.BlockInput(false);
    }

    /// Titles use the Norse heading font in English and Averia Serif Bold in every other language.
    static Font HeadingFont => L.Language == "English"
        ? GUIManager.Instance.NorseBold
        : GUIManager.Instance.AveriaSerifBold;

    // --- small builders over Jotunn ------------------------------------------------------

    static RectTransform Rect(Transform parent, Vector2 pos, Vector2 size)
    {
        var go = new GameObject("sd", typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        // With worldPositionStays false, the anchoredPosition and size set next are taken relative
        // to the parent.
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = Mid;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    static Image Img(Transform parent, Vector2 pos, Vector2 size, Color color, Sprite sprite = null, bool raycast = false)
    {
        var image = Rect(parent, pos, size).gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.color = color;
        // Raycasting is off by default so that decorative images do not catch the pointer; only
        // node rings turn it on.
        image.raycastTarget = raycast;
        return image;
    }

    static Text Label(Transform parent, string text, Vector2 pos, float width, float height, int size,
        Color color, Font font = null, TextAnchor align = TextAnchor.MiddleCenter, FontStyle style = FontStyle.Normal)
    {
        var t = GUIManager.Instance.CreateText(text, parent, Mid, Mid, pos,
            font ?? GUIManager.Instance.AveriaSerifBold, size, color, true, Color.black, width, height, false)
            .GetComponent<Text>();
        t.alignment = align;
        t.fontStyle = style;
        // Overflow lets wrapped text run past the label's height, and labels ignore raycasts so
        // names under a node don't block its hover.
        t.verticalOverflow = VerticalWrapMode.Overflow;
        t.raycastTarget = false;
        return t;
    }

    static Button MakeButton(Transform parent, string text, Vector2 pos, float width, float height, Action onClick)
    {
        var button = GUIManager.Instance.CreateButton(text, parent, Mid, Mid, pos, width, height).GetComponent<Button>();
        // The Action is wrapped in a lambda because Button.onClick takes a UnityAction.
        button.onClick.AddListener(() => onClick());
        return button;
    }

    /// A straight segment from a to b, `thickness` pixels across.
    static Image Line(Transform parent, Vector2 a, Vector2 b, float thickness, Color color)
    {
        // The image sits at a with a width equal to the distance to b; with its pivot moved to the
        // left edge and rotated by the angle of b − a, it reaches b. For a at (0,0) and b at
        // (0,100), it is 100 long and turned 90°, pointing straight up.
        var image = Img(parent, a, new Vector2(Vector2.Distance(a, b), thickness), color);
        image.rectTransform.pivot = new Vector2(0f, 0.5f);
        image.rectTransform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg);
        return image;
    }

    /// A row of little markers, one per rank.
    static Image[] Pips(Transform parent, Vector2 center, int count, float size)
    {
        var pips = new Image[count];
        // Each marker is size wide plus a 2-pixel gap, and the row is centred: five 16-pixel pips
        // sit at -36, -18, 0, 18 and 36.
        float step = size + 2f;
        var sprite = Icons.Get("pip");
        for (int i = 0; i < count; i++)
        {
            pips[i] = Img(parent, center + new Vector2((i - (count - 1) / 2f) * step, 0f), new Vector2(size, size), Bark, sprite);
        }
        return pips;
    }

    static void SetPips(Image[] pips, int rank)
    {
        for (int i = 0; i < pips.Length; i++)
        {
            // The first rank markers turn gold and the rest stay dark; a rank past the count fills
            // all of them.
            pips[i].color = i < rank ? Gold : new Color(0.20f, 0.16f, 0.12f);
        }
    }

    /// Hover and click on a plain graphic, through an EventTrigger.
    static void On(GameObject go, EventTriggerType type, Action action)
    {
        // An existing trigger is reused, so enter, exit and click entries pile up on one
        // component.
        var trigger = go.GetComponent<EventTrigger>() ?? go.AddComponent<EventTrigger>();
        var entry = new EventTrigger.Entry { eventID = type };
        entry.callback.AddListener(_ => action());
        trigger.triggers.Add(entry);
    }

    /// The picture for a node, a branch, and the frame that tells masteries from perks.
    static Sprite IconOf(Node n) => Icons.Get(n.Id);

    /// <summary>
    /// The sprite key is "branch_" plus the enum name in lower case.
    /// </summary>
    static Sprite BranchIcon(Branch b) => Icons.Get("branch_" + b.ToString().ToLowerInvariant());

    static Sprite FrameOf(Node n) => Icons.Get(n.IsMastery ? "frame_mastery" : "frame_perk");

    // --- the panel -----------------------------------------------------------------------

    static void Build()
    {
        // Open compares this to the current language to decide whether to rebuild.
        builtLanguage = L.Language;
        panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
            Mid, Mid, Vector2.zero, 1180f, 760f, false);
        var t = panel.transform;

        Label(t, "SkillDrasil", new Vector2(-400f, 336f), 340f, 50f, 40, GUIManager.Instance.ValheimOrange,
            GUIManager.Instance.NorseBold, TextAnchor.MiddleLeft);
        freeText = Label(t, "", new Vector2(160f, 344f), 480f, 30f, 22, GUIManager.Instance.ValheimOrange, align: TextAnchor.MiddleRight);
        severedText = Label(t, "", new Vector2(160f, 318f), 480f, 24f, 15, Bad, align: TextAnchor.MiddleRight);
        MakeButton(t, L.T("close"), new Vector2(500f, 336f), 130f, 38f, Close);

        // Tabs sit at x -470, -235, 0, 235 and 470; branch is copied per iteration so each click
        // lambda keeps its own branch instead of the shared loop variable.
        for (int i = 0; i < 5; i++)
        {
            var branch = (Branch)i;
            var button = MakeButton(t, "", new Vector2(-470f + i * 235f, 272f), 225f, 48f, () => ShowTab(branch));
            tabLabels[i] = button.GetComponentInChildren<Text>();
            // The label's left edge moves right by 34 so the text clears the icon placed at -84.
            tabLabels[i].rectTransform.offsetMin = new Vector2(34f, 0f);
            tabIcons[i] = Img(button.transform, new Vector2(-84f, 0f), new Vector2(36f, 36f), Pale, BranchIcon(branch));
            tabs[i] = button;
        }
        otherButton = MakeButton(t, L.T("other_skills"), new Vector2(-140f, 336f), 190f, 38f, ShowOther);

        // canvas is the left sheet that ShowTab and ShowOther empty and refill; it spans x -565 to
        // 175 and the card spans 190 to 580.
        canvas = Img(t, new Vector2(-195f, -60f), new Vector2(740f, 590f), Shade).rectTransform;
        BuildCard(Img(t, new Vector2(385f, -60f), new Vector2(390f, 590f), Shade).transform);

        // Created after everything else so it is the last sibling and draws over the rest of the
        // panel.
        tooltip = Img(t, Vector2.zero, new Vector2(280f, 54f), new Color(0.05f, 0.04f, 0.03f, 0.92f)).rectTransform;
        // A top-left pivot lets Tick place the tooltip below and to the right of the pointer.
        tooltip.pivot = new Vector2(0f, 1f);
        tooltipText = Label(tooltip, "", new Vector2(0f, 0f), 264f, 48f, 14, Color.white);
        tooltipText.supportRichText = true;
        tooltip.gameObject.SetActive(false);
    }

    static void BuildCard(Transform card)
    {
        cardFrame = Img(card, new Vector2(0f, 218f), new Vector2(116f, 116f), Color.white);
        // The icon shares the frame's centre but is smaller and made later, so it sits inside the
        // frame.
        cardIcon = Img(card, new Vector2(0f, 218f), new Vector2(80f, 80f), Gold);
        cardName = Label(card, "", new Vector2(0f, 140f), 370f, 36f, 26, GUIManager.Instance.ValheimOrange, HeadingFont);
        cardKind = Label(card, "", new Vector2(0f, 112f), 370f, 24f, 15, Pale);
        // Five card markers; RefreshCard shows the first MaxRank of them only for multi-rank
        // nodes.
        cardPips = Pips(card, new Vector2(0f, 88f), 5, 16f);
        cardEffect = Label(card, "", new Vector2(0f, 42f), 360f, 80f, 17, Color.white);
        cardLore = Label(card, "", new Vector2(0f, -20f), 360f, 44f, 15, Pale, GUIManager.Instance.AveriaSerif, style: FontStyle.Italic);
        cardNow = Label(card, "", new Vector2(0f, -62f), 360f, 26f, 15, Color.white);
        cardReq = Label(card, "", new Vector2(0f, -90f), 360f, 26f, 15, Good);
        // Learn acts on the selected node, not the hovered one.
        learn = MakeButton(card, "", new Vector2(0f, -136f), 300f, 46f, Learn);
        learnLabel = learn.GetComponentInChildren<Text>();

        Img(card, new Vector2(0f, -178f), new Vector2(340f, 2f), Bark);
        branchLine = Label(card, "", new Vector2(0f, -200f), 370f, 26f, 16, Pale);
        Img(card, new Vector2(0f, -228f), new Vector2(324f, 16f), Bark);
        // Left pivot at x -160 makes the fill grow rightward across the 324-wide backing bar as
        // RefreshCard sets its width up to 320.
        xpFill = Img(card, new Vector2(-160f, -228f), new Vector2(0f, 10f), Sap);
        xpFill.rectTransform.pivot = new Vector2(0f, 0.5f);
        xpText = Label(card, "", new Vector2(0f, -252f), 370f, 22f, 14, Color.white);
    }

    /// Rebuild the left sheet for the chosen branch: its trunk, masteries and tiers.
    static void ShowTab(Branch b)
    {
        tab = b;
        showingOther = false;
        // A selection from another branch is dropped, and one from this branch survives the
        // switch.
        if (selected != null && TreeDef.ById[selected].Branch != b)
        {
            selected = null;
        }
        hovered = null;
        // Children are destroyed back to front; Destroy takes effect at the end of the frame, so
        // views and roots are cleared at once to stop Refresh using the old images.
        for (int i = canvas.childCount - 1; i >= 0; i--)
        {
            UnityEngine.Object.Destroy(canvas.GetChild(i).gameObject);
        }
        views.Clear();
        roots.Clear();
        BuildTree(b);
        Refresh();
    }

    static void BuildTree(Branch b)
    {
        var p = canvas.transform;
        var masteries = TreeDef.Nodes.Where(n => n.Branch == b && n.IsMastery).ToArray();
        var perks = TreeDef.Nodes.Where(n => n.Branch == b && !n.IsMastery && !n.IsAbility).OrderBy(n => n.Tier).ToArray();
        // First requires each branch to have an ability node, and the ability link below also
        // needs a tier-1 perk.
        var ability = TreeDef.Nodes.First(n => n.Branch == b && n.IsAbility);

        // Roots run from the trunk's base out to each mastery.
        float spacing = masteries.Length > 1 ? Mathf.Min(150f, 600f / (masteries.Length - 1)) : 0f;
        var masteryPos = masteries.Select((n, i) =>
        {
            float dx = (i - (masteries.Length - 1) / 2f) * spacing;
            // Masteries lie on a shallow upward curve: y is -220 at the centre and about -211 at
            // dx = ±150, since 45 × (150/330)² ≈ 9.3.
            return new Vector2(dx, -220f + 45f * (dx / 330f) * (dx / 330f));
        }).ToArray();
        var trunkBase = new Vector2(0f, TrunkBase);
        for (int i = 0; i < masteries.Length; i++)
        {
            roots.Add((Line(p, trunkBase, masteryPos[i], 6f, Bark), masteries[i].Id));
        }

        // The trunk itself, and a fill that rises as branch points are spent.
        Img(p, new Vector2(0f, 20f), new Vector2(16f, 320f), Bark);
        // The fill starts at the trunk's base with zero height and a bottom pivot, so Refresh can
        // grow it upward.
        trunkFill = Img(p, trunkBase, new Vector2(8f, 0f), Sap).rectTransform;
        trunkFill.pivot = new Vector2(0.5f, 0f);

        // A gate on the trunk per tier, at the height of the points it needs. A keystone sits
        // above its gate; other perks branch off to either side.
        var anchors = new Dictionary<string, Vector2>();
        // perks are ordered by tier, so groups come lowest tier first; only each tier's first node
        // sets the gate height and whether the tier is a keystone.
        foreach (var tier in perks.GroupBy(n => n.Tier))
        {
            var first = tier.First();
            float gateY = GateY(first.RequiredSpent(1));
            var gate = new Vector2(0f, gateY);
            if (first.IsKeystone)
            {
                anchors[first.Id] = new Vector2(0f, gateY + 46f);
                Line(p, gate, anchors[first.Id], 8f, Bark);
            }
            else
            {
                // Tier-2 perks reach 245 out from the trunk and other tiers 130; side flips after
                // each node, so nodes alternate left, right, left.
                float branchLen = first.Tier == 2 ? 245f : 130f;
                int side = -1;
                foreach (var node in tier)
                {
                    anchors[node.Id] = new Vector2(side * branchLen, gateY);
                    Line(p, gate, anchors[node.Id], 8f, Bark);
                    side = -side;
                }
            }
            Img(p, gate, new Vector2(26f, 6f), Pale);
            // The points label sits to the right and below for a keystone, and to the left and
            // above otherwise.
            Label(p, $"{first.RequiredSpent(1)}", gate + new Vector2(first.IsKeystone ? 30f : -26f, first.IsKeystone ? -14f : 14f),
                40f, 22f, 15, Pale);
        }

        // The ability hangs off the first node of the first tier.
        var abilityPos = new Vector2(-322f, GateY(3));
        Line(p, anchors[perks.First(n => n.Tier == 1).Id], abilityPos, 6f, Bark);

        // Nodes are built after all lines and gates, so they draw on top of them.
        views[ability.Id] = BuildNode(p, ability, abilityPos, 56f);
        for (int i = 0; i < masteries.Length; i++)
        {
            views[masteries[i].Id] = BuildNode(p, masteries[i], masteryPos[i], 60f);
        }
        foreach (var node in perks)
        {
            views[node.Id] = BuildNode(p, node, anchors[node.Id], node.IsKeystone ? 78f : 64f);
        }
    }

    /// Height on the trunk for a number of spent points, at the top from MaxGate on.
    static float GateY(int spent) => TrunkBase + (TrunkTop - TrunkBase) * Mathf.Min(1f, spent / MaxGate);

    /// A node: ring, frame and icon, with rank markers and its name below it.
    static NodeView BuildNode(Transform parent, Node n, Vector2 pos, float size)
    {
        var view = new NodeView();
        // The ring is the only raycast target and carries the events; it starts clear until
        // Refresh colours it, and the frame, icon, markers and name are its children.
        view.Ring = Img(parent, pos, new Vector2(size + 14f, size + 14f), Color.clear,
            Icons.Get(n.IsMastery ? "ring_mastery" : "ring_perk"), true);
        view.Frame = Img(view.Ring.transform, Vector2.zero, new Vector2(size, size), Color.white, FrameOf(n));
        view.Icon = Img(view.Ring.transform, Vector2.zero, new Vector2(size * 0.62f, size * 0.62f), Gold, IconOf(n));
        // Just under the frame's lower edge; for size 64 this is -38, so the markers sit at -42
        // and the name at -60.
        float bottom = -size / 2f - 6f;
        if (n.MaxRank > 1)
        {
            // A node with several ranks gets a marker per rank below its picture, filled as it is learned.
            view.Pips = Pips(view.Ring.transform, new Vector2(0f, bottom - 4f), n.MaxRank, 10f);
        }
        // A keystone's name goes above it and other names go below the picture, lower still when
        // markers are present.
        var labelPos = n.IsKeystone ? new Vector2(0f, size / 2f + 16f) : new Vector2(0f, bottom - (n.MaxRank > 1 ? 22f : 12f));
        view.Label = Label(view.Ring.transform, L.Name(n), labelPos, 170f, 22f, n.IsKeystone ? 16 : 14, Color.white);

        string id = n.Id;
        // Entering sets hovered so the card shows this node; leaving clears hovered only if it
        // still names this node, so a neighbour entered first is not undone.
        On(view.Ring.gameObject, EventTriggerType.PointerEnter, () => { hovered = id; Refresh(); ShowTooltip(id); });
        On(view.Ring.gameObject, EventTriggerType.PointerExit, () => { tooltip.gameObject.SetActive(false); if (hovered == id) { hovered = null; Refresh(); } });
        // A click selects the node, which lets the card offer the learn button for it.
        On(view.Ring.gameObject, EventTriggerType.PointerClick, () => { selected = id; Refresh(); });
        return view;
    }

    static void Learn()
    {
        // Spend's nullable result is compared to true, so a missing tree and a refused spend both
        // return here.
        if (selected == null || Tree.Local?.Spend(selected) != true)
        {
            return;
        }
        Player.m_localPlayer.OnSkillLevelup(Skills.SkillType.None, 0f);
        // Refresh redraws ranks and colours, then the tooltip reappears for the learned node,
        // following the pointer over the button.
        Refresh();
        ShowTooltip(selected);
    }

    static void Refresh()
    {
        var s = Tree.Local;
        if (s == null || !panel)
        {
            return;
        }
        // Worked out once here and passed on so the card uses the same value.
        bool severed = Tree.Severed(Player.m_localPlayer);
        freeText.text = L.T("free", s.FreeAvailable);
        // The other-skills button shows only when the player has skills without a node.
        otherButton.gameObject.SetActive(OtherSkills().Any());
        severedText.text = severed ? L.T("severed_banner") : "";

        for (int i = 0; i < 5; i++)
        {
            int free = s.BranchAvailable((Branch)i);
            // A branch with unspent points shows the count after its name in orange rich text.
            tabLabels[i].text = L.Branch((Branch)i) + (free > 0 ? $"  <color=#f0a030>{free}</color>" : "");
            // The current tab cannot be clicked again; ShowOther turns every tab back on.
            tabs[i].interactable = i != (int)tab;
            tabIcons[i].color = i == (int)tab ? Gold : Pale;
        }

        int spent = s.Spent(tab);
        // This matches GateY less the base, so the fill's top meets the gate for the points spent:
        // 6 points give a height of 128, ending at -12.
        trunkFill.sizeDelta = new Vector2(8f, (TrunkTop - TrunkBase) * Mathf.Min(1f, spent / MaxGate));
        foreach (var (line, child) in roots)
        {
            line.color = s.Rank(child) > 0 ? Sap : Bark;
        }

        foreach (var kv in views)
        {
            var n = TreeDef.ById[kv.Key];
            var v = kv.Value;
            int rank = s.Rank(n.Id);
            // A node counts as open when CanSpend reports no block.
            bool open = s.CanSpend(n.Id) == Block.None;
            v.Icon.color = rank > 0 ? Gold : open ? Pale : Dim;
            v.Frame.color = rank > 0 || open ? Color.white : DimFrame;
            // Priority runs selected (white), then maxed (yellow), then learnable (Sap); otherwise
            // the ring is invisible.
            v.Ring.color = n.Id == selected ? Color.white : rank >= n.MaxRank ? GUIManager.Instance.ValheimYellow : open ? Sap : Color.clear;
            v.Label.color = rank > 0 ? GUIManager.Instance.ValheimOrange : open ? Color.white : Dim;
            if (v.Pips != null)
            {
                SetPips(v.Pips, rank);
            }
        }
        RefreshCard(s, severed);
    }

    static void RefreshCard(TreeState s, bool severed)
    {
        // The branch line and XP bar are not touched here, so they keep their last values.
        if (showingOther)
        {
            cardFrame.sprite = Icons.Get("frame_perk");
            cardIcon.sprite = Icons.Get("quickstudy");
            cardIcon.color = Gold;
            cardName.text = L.T("other_skills");
            cardKind.text = "";
            foreach (var pip in cardPips)
            {
                pip.enabled = false;
            }
            cardEffect.text = L.T("other_help");
            cardLore.text = cardNow.text = cardReq.text = "";
            learn.gameObject.SetActive(false);
            return;
        }

        int ti = (int)tab;
        // The XP needed comes from the points already earned in this branch; the bar is clamped to
        // full when XP reaches or passes it.
        float need = TreeState.PointCost(s.Earned[ti], Plugin.FirstPointXp.Value, Plugin.CostExponent.Value);
        branchLine.text = L.T("branch_line", L.Branch(tab), s.BranchAvailable(tab), s.Spent(tab));
        xpFill.rectTransform.sizeDelta = new Vector2(320f * Mathf.Clamp01(s.Xp[ti] / need), 10f);
        xpText.text = L.T("xp", s.Xp[ti].ToString("0"), need.ToString("0"));

        // A hovered node takes over the card; with nothing hovered, the selection is shown.
        var focus = hovered ?? selected;
        if (focus == null)
        {
            cardFrame.sprite = Icons.Get("frame_perk");
            cardIcon.sprite = BranchIcon(tab);
            cardIcon.color = Gold;
            cardName.text = L.Branch(tab);
            cardKind.text = L.T("branch_kind");
            foreach (var pip in cardPips)
            {
                pip.enabled = false;
            }
            cardEffect.text = L.T("branch_help");
            cardLore.text = L.BranchLore(tab);
            cardNow.text = L.T("hover_help");
            cardReq.text = "";
            learn.gameObject.SetActive(false);
            return;
        }

        var n = TreeDef.ById[focus];
        int rank = s.Rank(n.Id);
        // points is filled in for the requirement text below.
        var block = s.CanSpend(n.Id, out int points);
        cardFrame.sprite = FrameOf(n);
        cardIcon.sprite = IconOf(n);
        cardIcon.color = rank > 0 ? Gold : block == Block.None ? Pale : Dim;
        cardName.text = L.Name(n);
        cardKind.text = n.IsMastery ? L.T("kind_mastery", L.Branch(tab)) :
                        n.IsKeystone ? L.T("kind_keystone", L.Branch(tab)) :
                        n.IsAbility ? L.T("kind_ability", L.Branch(tab)) :
                        L.T("kind_perk", n.Tier, L.Branch(tab));
        for (int i = 0; i < cardPips.Length; i++)
        {
            // Markers show only for multi-rank nodes, one per rank.
            cardPips[i].enabled = n.MaxRank > 1 && i < n.MaxRank;
        }
        SetPips(cardPips, rank);
        cardEffect.text = L.Effect(n);
        cardLore.text = n.IsMastery ? SkillDescription(n.Skill) : L.Lore(n);
        if (n.IsMastery)
        {
            // While severed, a learned mastery counts one level less.
            int counted = severed && rank > 0 ? rank - 1 : rank;
            cardNow.text = rank >= n.MaxRank ? L.T("level_max", counted * TreeDef.LevelsPerRank) : L.T("level_next", counted * TreeDef.LevelsPerRank, (counted + 1) * TreeDef.LevelsPerRank, rank + 1);
        }
        else if (rank == 0)
        {
            cardNow.text = L.T("not_learned");
        }
        else if (n.IsAbility)
        {
            cardNow.text = L.T("ability_key", Abilities.KeyLabel(n.Branch));
        }
        else if (n.Tier >= 3 && severed)
        {
            cardNow.text = L.T("learned_inactive");
        }
        else
        {
            cardNow.text = n.MaxRank > 1 ? L.T("rank_of", rank, n.MaxRank) : L.T("learned");
        }
        // A maxed node has no requirement line; otherwise the reason text shows in green when
        // learnable and in red when blocked.
        cardReq.text = block == Block.Maxed ? "" : L.Reason(block, points, n.Branch);
        cardReq.color = block == Block.None ? Good : Bad;

        // The button appears only when the card shows the selected node, either not hovering or
        // hovering the same one, and it can still rank up; a blocked node gets a disabled button.
        bool canLearn = focus == selected && rank < n.MaxRank;
        learn.gameObject.SetActive(canLearn);
        if (canLearn)
        {
            learn.interactable = block == Block.None;
            // The label names the branch while it has points, and otherwise offers a free point.
            learnLabel.text = s.BranchAvailable(n.Branch) > 0
                ? L.T("learn_branch", L.Branch(tab))
                : L.T("learn_free");
        }
        else if (focus != selected && block == Block.None)
        {
            // Hovering a learnable node other than the selected one adds a hint to click it.
            cardReq.text += "  ·  " + L.T("click_select");
        }
    }

    static void ShowTooltip(string id)
    {
        var s = Tree.Local;
        if (s == null)
        {
            return;
        }
        var n = TreeDef.ById[id];
        int rank = s.Rank(id);
        var block = s.CanSpend(id, out int points);
        // The status reads maxed, the rank step a learn would make, or the reason it is blocked.
        string status = block == Block.Maxed ? L.T("tip_maxed") :
                        block == Block.None ? L.T("tip_learn", rank, rank + 1) : L.Reason(block, points, n.Branch);
        tooltipText.text = $"<color=#ffb347>{L.Name(n)}</color>  {rank}/{n.MaxRank}\n{status}";
        tooltip.gameObject.SetActive(true);
    }

    /// The player's skills that the tree has no node for.
    static IEnumerable<Skills.SkillType> OtherSkills()
    {
        if (!Player.m_localPlayer)
        {
            return Enumerable.Empty<Skills.SkillType>();
        }
        // Skills are keyed in BySkill by their integer value, so the enum is cast before the
        // lookup.
        return Player.m_localPlayer.m_skills.m_skillData.Keys
            .Where(k => k != Skills.SkillType.None && !TreeDef.BySkill.ContainsKey((int)k));
    }

    /// The sheet on the left for skills outside the tree, one line each.
    static void ShowOther()
    {
        showingOther = true;
        hovered = null;
        selected = null;
        // The same teardown as ShowTab, so the node views and roots are empty afterwards.
        for (int i = canvas.childCount - 1; i >= 0; i--)
        {
            UnityEngine.Object.Destroy(canvas.GetChild(i).gameObject);
        }
        views.Clear();
        roots.Clear();

        var p = canvas.transform;
        var skills = Player.m_localPlayer.m_skills;
        // Rows start at y 250 and step 44 down; the loop stops once y would drop below -270, so at
        // most 12 rows appear.
        float y = 250f;
        foreach (var type in OtherSkills())
        {
            Img(p, new Vector2(-300f, y), new Vector2(36, 36), Color.white, skills.GetSkillDef(type)?.m_icon);
            // The name comes from Valheim's "$skill_" token for the lower-cased skill name.
            Label(p, Localization.instance.Localize("$skill_" + type.ToString().ToLowerInvariant()),
                new Vector2(-60f, y), 420f, 30f, 18, Color.white, align: TextAnchor.MiddleLeft);
            Label(p, L.T("other_level", Mathf.FloorToInt(skills.GetSkillLevel(type))), new Vector2(250f, y), 160f,
                30f, 18, GUIManager.Instance.ValheimOrange, align: TextAnchor.MiddleRight);
            if ((y -= 44f) < -270f)
            {
                break;
            }
        }

        // With views and roots empty, Refresh only updates the header, tabs and card; the tabs are
        // then re-enabled because Refresh disabled the current one.
        Refresh();
        for (int i = 0; i < 5; i++)
        {
            tabs[i].interactable = true;
        }
    }

    /// Valheim's own text for a skill, or an empty string when there is none.
    static string SkillDescription(int skill)
    {
        // The skill definition is matched by its integer id, and an empty string is returned when
        // none is found or localisation is not ready.
        var def = Player.m_localPlayer.m_skills.m_skills.FirstOrDefault(d => (int)d.m_skill == skill);
        if (def == null || Localization.instance == null)
        {
            return "";
        }
        return Localization.instance.Localize(def.m_description);
    }
}
