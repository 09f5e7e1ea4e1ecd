/*
 * Builds a screen-space canvas holding the whole game board when the component starts, then
 * redraws it from GameManager state. The board has a top info bar, two scrollable hands, three
 * lanes (each with two keep slots and two army grids), a side column of deck and graveyard piles,
 * a hidden resource-selection panel and a bottom bar. Start builds the fixed layout once and
 * subscribes to OnStateChanged; each change is routed through the AnimationManager's refresh queue
 * when one exists. RefreshBoard destroys and recreates the dynamic children of every container,
 * then captures their positions for animation. Clicks on cards, armies, keeps, piles and resources
 * open modal menus whose entries wrap GameManager calls in ExecuteAction. Costs the mana pool
 * cannot yet cover open a resource-selection session: the pending fields hold the play, taps made
 * during the session are tracked so Cancel can undo them, and Play runs the stored action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using MelraVex.Animation;
using MelraVex.Animation.Effects;

namespace MelraVex.UI
{
    /// <summary>
    /// A MonoBehaviour whose UI does not live under its own GameObject: everything is placed under
    /// a newly created root canvas, and only ModalUI is added to this object itself.
    /// </summary>
    public class BoardBuilder : MonoBehaviour
    {
        /// <summary>
        /// Created in BuildUI and handed to ModalUI as its parent in Start, so BuildUI must have
        /// run before modal.Initialize.
        /// </summary>
        Canvas canvas;
        ModalUI modal;
        /// <summary>
        /// Cached from GameManager.Instance in Start; RefreshBoard returns at once while it is
        /// null, and OnDestroy only unsubscribes when it was set.
        /// </summary>
        GameManager gm;

        // Containers
        Transform p2HandContent, p1HandContent;
        // Top-level container references for positioning
        Transform topInfoBar, bottomBar;
        /// <summary>
        /// These four arrays are indexed by lane 0 to 2 and filled by CreateLane; RefreshLanes and
        /// CapturePositionsForAnimation read the same indices, so a fourth lane would need larger
        /// arrays as well as a changed loop bound.
        /// </summary>
        Transform[] p2ArmyContainers = new Transform[3];
        Transform[] p1ArmyContainers = new Transform[3];
        /// <summary>
        /// The keep slot transforms persist for the board's lifetime: RefreshKeep clears their
        /// children on each refresh but reuses the Button placed on the slot itself.
        /// </summary>
        Transform[] p2KeepSlots = new Transform[3];
        Transform[] p1KeepSlots = new Transform[3];
        Transform p2DeckPile, p1DeckPile;
        Transform p2GraveyardPile, p1GraveyardPile;
        /// <summary>
        /// Held as a Transform, so RefreshBoard looks up its Text component on every refresh.
        /// </summary>
        Transform roundText;
        /// <summary>
        /// These three labels are written on every refresh; their initial strings are only shown
        /// until the first RefreshBoard call in Start.
        /// </summary>
        Text playerSwitchText, p2InfoText, p1InfoText;
        Transform manaContainer;
        Transform resourceContainer;
        Transform phaseContainer;
        /// <summary>
        /// Created outside the bottom bar's layout flow and shown or hidden by RefreshBoard
        /// according to turn, phase and game-over state.
        /// </summary>
        Button btnAdvance;

        // Resource selection panel
        GameObject resourceSelectionPanel;
        /// <summary>
        /// Both containers belong to the resource-selection panel and are cleared and rebuilt by
        /// RefreshResourceSelection each time it runs.
        /// </summary>
        Transform resourceButtonContainer;
        Transform costIconContainer;
        Text manaDisplayText;
        Button btnConfirmPlay, btnCancelPlay;
        /// <summary>
        /// The card whose cost is being paid; null means no session is open, and
        /// RefreshResourceSelection returns early in that case. The hand index and lane are stored
        /// alongside it, but the play itself runs through pendingPlayAction, which captured its own
        /// arguments.
        /// </summary>
        CardData pendingCard;
        int pendingHandIndex;
        /// <summary>
        /// Selects whose resources the panel's buttons tap and untap, and whose mana pool the
        /// confirm check reads.
        /// </summary>
        int pendingPlayerNum;
        int pendingLane;
        /// <summary>
        /// Callback stored by ShowResourceSelection and invoked once by OnConfirmPlay after the
        /// cost check passes; both confirm and cancel reset it to null.
        /// </summary>
        Action pendingPlayAction;

        // Track which resources were tapped in this session (for undo)
        HashSet<int> sessionTappedResources = new HashSet<int>();

        // Public properties for animation system access
        public Transform P1HandContent => p1HandContent;
        /// <summary>
        /// These read-only properties hand the same container references to the animation code that
        /// CapturePositionsForAnimation passes to the position tracker.
        /// </summary>
        public Transform P2HandContent => p2HandContent;
        public Transform[] P1ArmyContainers => p1ArmyContainers;
        public Transform[] P2ArmyContainers => p2ArmyContainers;
        public Transform[] P1KeepSlots => p1KeepSlots;
        public Transform[] P2KeepSlots => p2KeepSlots;
        public Transform P1DeckPile => p1DeckPile;
        public Transform P2DeckPile => p2DeckPile;
        public Transform P1GraveyardPile => p1GraveyardPile;
        public Transform P2GraveyardPile => p2GraveyardPile;
        public Transform ManaContainer => manaContainer;
        public Transform ResourceContainer => resourceContainer;

        /// <summary>
        /// The order matters. gm must be set first because BuildUI reads its mode, testMode and
        /// myPlayerNum to size the hands. ModalUI needs the canvas BuildUI creates. The animation
        /// system is set up before subscribing, so state changes can be queued through it. The
        /// final RefreshBoard draws the starting state without waiting for an event.
        /// </summary>
        void Start()
        {
            gm = GameManager.Instance;
            BuildUI();
            modal = gameObject.AddComponent<ModalUI>();
            modal.Initialize(canvas.transform);
            InitializeAnimationSystem();
            gm.OnStateChanged += OnStateChanged;
            RefreshBoard();
        }

        /// <summary>
        /// Puts the AnimationManager on its own new root GameObject rather than on this board, so
        /// destroying the board does not destroy it.
        /// </summary>
        void InitializeAnimationSystem()
        {
            GameObject animSystem = new GameObject("[AnimationSystem]");
            var animationManager = animSystem.AddComponent<AnimationManager>();
            animationManager.Initialize();
        }

        /// <summary>
        /// Called by GameManager whenever its state changes; it never redraws the board itself when
        /// an AnimationManager is present.
        /// </summary>
        void OnStateChanged()
        {
            // Request refresh through animation system for proper queuing
            var animManager = AnimationManager.Instance;
            if (animManager != null)
            {
                // The refresh is passed as a callback, so the animation manager decides when the
                // redraw happens relative to animations it has queued.
                animManager.RequestRefresh(() => RefreshBoard());
            }
            else
            {
                RefreshBoard();
            }
        }

        /// <summary>
        /// Unsubscribing keeps GameManager from invoking OnStateChanged on a board that Unity has
        /// already destroyed.
        /// </summary>
        void OnDestroy()
        {
            if (gm != null) gm.OnStateChanged -= OnStateChanged;
        }

        // ==================== BUILD ====================

        void BuildUI()
        {
            // Canvas
            GameObject canvasGO = new GameObject("GameCanvas");
            // Overlay mode draws the canvas over everything in screen space with no camera, and
            // sorting order 0 leaves higher-ordered canvases on top.
            canvas = canvasGO.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 0;
            var scaler = canvasGO.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // With a 1920x1080 reference and matchWidthOrHeight 0.5, width and height ratios are
            // blended equally; at 3840x2160 both ratios are 2, so every size in this file is drawn
            // twice as large.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            // Without the GraphicRaycaster, no button or scroll view on this canvas would receive
            // pointer events.
            canvasGO.AddComponent<GraphicRaycaster>();

            // An EventSystem is created only when the scene has none, so an existing one is reused
            // rather than duplicated; without any, no UI input would be processed.
            if (FindObjectOfType<UnityEngine.EventSystems.EventSystem>() == null)
            {
                GameObject es = new GameObject("EventSystem");
                es.AddComponent<UnityEngine.EventSystems.EventSystem>();
                es.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
            }

            // Background
            GameObject bg = CardRenderer.CreatePanel(canvas.transform, "Background", Vector2.zero);
            var bgRect = bg.GetComponent<RectTransform>();
            // The background stretches to fill the whole canvas and also acts as the root vertical
            // layout; the order in which the sections are created below is their top-to-bottom
            // order on screen.
            bgRect.anchorMin = Vector2.zero; bgRect.anchorMax = Vector2.one;
            bgRect.offsetMin = Vector2.zero; bgRect.offsetMax = Vector2.zero;
            bg.GetComponent<Image>().color = ColorUtil.BgBoard;

            // Vertical layout for entire screen
            var bgLayout = bg.AddComponent<VerticalLayoutGroup>();
            bgLayout.childForceExpandWidth = true;
            // Rows are not force-expanded vertically, so each keeps the height its LayoutElement
            // requests; only the battlefield, with flexibleHeight 1, absorbs the leftover height.
            bgLayout.childForceExpandHeight = false;
            bgLayout.spacing = 2;
            bgLayout.padding = new RectOffset(4, 4, 4, 4);

            // Top info bar
            topInfoBar = CreateTopInfoBar(bg.transform).transform;

            // P2 Hand (scrollable)
            // Full height only where this hand is shown face up
            float p2Height = (gm.testMode || (gm.mode == GameManager.GameMode.Online && gm.myPlayerNum == 2)) ? 204f : 70f;
            // The P2 hand is 204 tall when it is shown face up (test mode, or online as player 2)
            // and 70 otherwise. The height is chosen once here and not recomputed on refresh, even
            // though RefreshBoard decides visibility again each time.
            GameObject p2h = CreateScrollableHand(bg.transform, "P2Hand", p2Height);
            // This path depends on the names "Viewport" and "HandContent" given in
            // CreateScrollableHand; renaming either makes Find return null, after which
            // RefreshHand only logs a warning for this hand.
            p2HandContent = p2h.transform.Find("Viewport/HandContent");
            Debug.Log("[Keeps] P2 Hand Content: " + (p2HandContent != null ? "OK" : "NULL"));

            // Battlefield
            CreateBattlefield(bg.transform);

            // P1 Hand (scrollable) - small when viewed by the online opponent
            float p1Height = (gm.mode == GameManager.GameMode.Online && gm.myPlayerNum != 1) ? 70f : 204f;
            // The P1 hand shrinks to 70 only online when the local player is not player 1; offline
            // it is always 204, matching RefreshBoard, which never hides P1's hand offline.
            GameObject p1h = CreateScrollableHand(bg.transform, "P1Hand", p1Height);
            p1HandContent = p1h.transform.Find("Viewport/HandContent");
            Debug.Log("[Keeps] P1 Hand Content: " + (p1HandContent != null ? "OK" : "NULL"));

            // Resource Selection Panel (overlay, initially hidden)
            CreateResourceSelectionPanel(bg.transform);

            // The resource panel sits between the P1 hand and this bar in layout order; while it
            // is inactive the vertical layout skips it, so it takes no space until a selection
            // session opens.
            bottomBar = CreateBottomBar(bg.transform).transform;
        }

        GameObject CreateTopInfoBar(Transform parent)
        {
            // A fixed 28-unit strip; its horizontal layout expands children to full height but
            // leaves widths to their own LayoutElements.
            GameObject bar = CardRenderer.CreatePanel(parent, "TopInfoBar", new Vector2(0, 28));
            bar.GetComponent<Image>().color = ColorUtil.BgPanel;
            CardRenderer.AddLayoutElement(bar, -1, 28);
            var layout = bar.AddComponent<HorizontalLayoutGroup>();
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = true;
            layout.spacing = 12;
            layout.padding = new RectOffset(10, 10, 2, 2);

            // Placeholder text replaced by the first refresh with the current player number.
            GameObject ps = CardRenderer.CreateText(bar.transform, "PlayerSwitch",
                "Player 1's turn", 13, ColorUtil.GoldAccent, TextAnchor.MiddleLeft, FontStyle.Bold);
            CardRenderer.AddLayoutElement(ps, preferredWidth: 200);
            playerSwitchText = ps.GetComponent<Text>();

            // A one-unit-wide vertical separator drawn in the border colour between the turn label
            // and the P2 info.
            GameObject sep = CardRenderer.CreatePanel(bar.transform, "Sep", new Vector2(1, 0));
            sep.GetComponent<Image>().color = ColorUtil.BgBorder;
            CardRenderer.AddLayoutElement(sep, 1, -1);

            GameObject p2i = CardRenderer.CreateText(bar.transform, "P2Info",
                "Player 2 - Deck: 0  GY: 0", 11, ColorUtil.TextGray, TextAnchor.MiddleLeft);
            // flexibleWidth 1 lets the P2 info label take all spare width, which pushes the
            // 80-wide turn counter to the right end of the bar.
            CardRenderer.AddLayoutElement(p2i, -1, -1).flexibleWidth = 1;
            p2InfoText = p2i.GetComponent<Text>();

            GameObject rt = CardRenderer.CreateText(bar.transform, "Round", "Turn 1", 13,
                ColorUtil.GoldAccent, TextAnchor.MiddleRight, FontStyle.Bold);
            CardRenderer.AddLayoutElement(rt, preferredWidth: 80);
            // Only the Transform is kept; RefreshBoard fetches its Text component on every
            // refresh.
            roundText = rt.transform;

            return bar;
        }

        GameObject CreateBattlefield(Transform parent)
        {
            // The battlefield fills whatever height the fixed rows above and below leave, because
            // flexibleHeight is 1 and every other row has only a fixed height.
            GameObject bf = CardRenderer.CreatePanel(parent, "Battlefield", Vector2.zero);
            bf.GetComponent<Image>().color = ColorUtil.BgBattlefield;
            CardRenderer.AddLayoutElement(bf, -1, -1).flexibleHeight = 1;

            // Children are laid out left to right: three lanes that share the spare width equally,
            // then the 80-wide side zone.
            var bfLayout = bf.AddComponent<HorizontalLayoutGroup>();
            bfLayout.childForceExpandWidth = false;
            bfLayout.childForceExpandHeight = true;
            bfLayout.spacing = 3;
            bfLayout.padding = new RectOffset(2, 2, 2, 2);

            // 3 lanes
            for (int i = 0; i < 3; i++) CreateLane(bf.transform, i);

            // Side zone (right side of battlefield)
            CreateSideZone(bf.transform);

            return bf;
        }

        void CreateLane(Transform parent, int laneIdx)
        {
            // Only the middle lane (index 1) gets the alternate background, which sets it apart
            // from its two neighbours.
            Color laneColor = (laneIdx == 1) ? ColorUtil.BgLaneAlt : ColorUtil.BgBattlefield;
            GameObject lane = CardRenderer.CreatePanel(parent, $"Lane{laneIdx}", Vector2.zero);
            lane.GetComponent<Image>().color = laneColor;
            CardRenderer.AddLayoutElement(lane, -1, -1).flexibleWidth = 1;

            // Within a lane, the rows run top to bottom as header, P2 keep, P2 armies, divider, P1
            // armies, P1 keep, so player 2's side always sits above player 1's.
            var laneLayout = lane.AddComponent<VerticalLayoutGroup>();
            laneLayout.childForceExpandWidth = true;
            laneLayout.childForceExpandHeight = false;
            laneLayout.spacing = 2;
            laneLayout.padding = new RectOffset(4, 4, 3, 3);

            // Header
            GameObject header = CardRenderer.CreateText(lane.transform, "Header",
                $"Lane {laneIdx + 1}", 9, new Color(0.4f, 0.35f, 0.28f), TextAnchor.MiddleCenter);
            CardRenderer.AddLayoutElement(header, -1, 12);

            // P2 Keep slot
            GameObject p2KeepCont = CardRenderer.CreatePanel(lane.transform, "P2KeepSlot", new Vector2(0, 55f));
            p2KeepCont.GetComponent<Image>().color = Color.clear;
            CardRenderer.AddLayoutElement(p2KeepCont, -1, 55);
            // Stored by lane index; RefreshKeep later fills this slot with a keep bar stretched to
            // its full 55-unit height.
            p2KeepSlots[laneIdx] = p2KeepCont.transform;

            // P2 armies area - 2 columns side by side
            GameObject p2a = new GameObject("P2Armies", typeof(RectTransform), typeof(GridLayoutGroup));
            p2a.transform.SetParent(lane.transform, false);
            var p2grid = p2a.GetComponent<GridLayoutGroup>();
            // The cells match the 70x98 pile size. With two fixed columns, the four armies that
            // the lane checks elsewhere allow fill two rows: 4 + 98 + 4 + 98 + 4 = 208 units tall,
            // including padding and spacing.
            p2grid.cellSize = new Vector2(70, 98);
            p2grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            p2grid.constraintCount = 2;
            p2grid.spacing = new Vector2(4, 4);
            p2grid.padding = new RectOffset(4, 4, 4, 4);
            p2grid.childAlignment = TextAnchor.MiddleCenter;
            // Both army grids have flexibleHeight 1, so they split the height left after the
            // header, keep slots and divider equally.
            CardRenderer.AddLayoutElement(p2a, -1, -1).flexibleHeight = 1f;
            p2ArmyContainers[laneIdx] = p2a.transform;

            // Divider
            GameObject div = CardRenderer.CreatePanel(lane.transform, "Divider", new Vector2(0, 3));
            // A 3-unit bar in the divider colour marking the boundary between the two players'
            // armies in the lane.
            div.GetComponent<Image>().color = ColorUtil.LaneDivider;
            CardRenderer.AddLayoutElement(div, -1, 3);

            // P1 armies area - 2 columns side by side
            GameObject p1a = new GameObject("P1Armies", typeof(RectTransform), typeof(GridLayoutGroup));
            p1a.transform.SetParent(lane.transform, false);
            var p1grid = p1a.GetComponent<GridLayoutGroup>();
            p1grid.cellSize = new Vector2(70, 98);
            p1grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            p1grid.constraintCount = 2;
            p1grid.spacing = new Vector2(4, 4);
            p1grid.padding = new RectOffset(4, 4, 4, 4);
            p1grid.childAlignment = TextAnchor.MiddleCenter;
            CardRenderer.AddLayoutElement(p1a, -1, -1).flexibleHeight = 1f;
            // RefreshLanes clears and refills this grid every refresh, and the animation snapshot
            // reads it by the same lane index.
            p1ArmyContainers[laneIdx] = p1a.transform;

            // P1 Keep slot
            GameObject p1KeepCont = CardRenderer.CreatePanel(lane.transform, "P1KeepSlot", new Vector2(0, 55f));
            p1KeepCont.GetComponent<Image>().color = Color.clear;
            CardRenderer.AddLayoutElement(p1KeepCont, -1, 55);
            // Player 1's keep is the bottom row of the lane, mirroring player 2's keep at the top.
            p1KeepSlots[laneIdx] = p1KeepCont.transform;
        }

        void CreateSideZone(Transform parent)
        {
            // A fixed 80-unit column to the right of the lanes; its vertical layout stacks the P2
            // piles, a spacer, the log button, a second spacer and the P1 piles.
            GameObject side = CardRenderer.CreatePanel(parent, "SideZone", new Vector2(80, 0));
            side.GetComponent<Image>().color = ColorUtil.BgBoard;
            CardRenderer.AddLayoutElement(side, 80, -1);

            var sideLayout = side.AddComponent<VerticalLayoutGroup>();
            sideLayout.childForceExpandWidth = true;
            sideLayout.childForceExpandHeight = false;
            sideLayout.spacing = 4;
            sideLayout.padding = new RectOffset(3, 3, 8, 8);
            sideLayout.childAlignment = TextAnchor.UpperCenter;

            // Top part: P2 Deck + P2 Graveyard (near top)
            GameObject p2dLabel = CardRenderer.CreateText(side.transform, "P2DLabel", "Deck", 8, ColorUtil.TextGray, TextAnchor.MiddleCenter);
            CardRenderer.AddLayoutElement(p2dLabel, -1, 12);
            // Each pile is preceded by a 12-unit label; the pile's own Image is later restyled by
            // RefreshDeck.
            p2DeckPile = CreatePile(side.transform, "P2Deck").transform;

            GameObject p2gLabel = CardRenderer.CreateText(side.transform, "P2GLabel", "Graveyard", 8, ColorUtil.TextGray, TextAnchor.MiddleCenter);
            CardRenderer.AddLayoutElement(p2gLabel, -1, 12);
            p2GraveyardPile = CreatePile(side.transform, "P2GY").transform;

            // Flexible spacer between P2 piles and the log button
            GameObject topSpacer = new GameObject("Spacer", typeof(RectTransform));
            topSpacer.transform.SetParent(side.transform, false);
            // Together with the second spacer below, both at flexibleHeight 1, this splits the
            // free height evenly, so the log button sits midway between the P2 piles at the top
            // and the P1 piles at the bottom.
            topSpacer.AddComponent<LayoutElement>().flexibleHeight = 1;

            // Log button (positioned between P2 GY and P1 GY)
            CreateCompactButton(side.transform, "Log", ColorUtil.BgBorder, () =>
            {
                // The log modal opens only when the log already has entries; otherwise the click
                // does nothing.
                if (gm.log.Count > 0) modal.ShowLog(gm.log);
            });

            // Bottom spacer - pushes P1 deck/graveyard to bottom
            GameObject botSpacer = new GameObject("Spacer2", typeof(RectTransform));
            botSpacer.transform.SetParent(side.transform, false);
            botSpacer.AddComponent<LayoutElement>().flexibleHeight = 1;

            // Bottom part: P1 Graveyard + P1 Deck (anchored near bottomBar)
            GameObject p1gLabel = CardRenderer.CreateText(side.transform, "P1GLabel", "Graveyard", 8, ColorUtil.TextGray, TextAnchor.MiddleCenter);
            CardRenderer.AddLayoutElement(p1gLabel, -1, 12);
            // P1's graveyard is placed above P1's deck, the mirror image of P2's
            // deck-then-graveyard order at the top.
            p1GraveyardPile = CreatePile(side.transform, "P1GY").transform;

            GameObject p1dLabel = CardRenderer.CreateText(side.transform, "P1DLabel", "Deck", 8, ColorUtil.TextGray, TextAnchor.MiddleCenter);
            CardRenderer.AddLayoutElement(p1dLabel, -1, 12);
            p1DeckPile = CreatePile(side.transform, "P1Deck").transform;
        }

        GameObject CreatePile(Transform parent, string name)
        {
            // Piles have the same 70x98 size as an army cell; their Image starts dark and
            // outlined, and RefreshDeck or RefreshGraveyard replaces its sprite and colour.
            GameObject pile = CardRenderer.CreatePanel(parent, name, new Vector2(70, 98));
            pile.GetComponent<Image>().color = ColorUtil.BgDark;
            CardRenderer.AddOutline(pile, ColorUtil.BgBorder, 1f);
            CardRenderer.AddLayoutElement(pile, preferredWidth: 70, preferredHeight: 98);
            return pile;
        }

        GameObject CreateBottomBar(Transform parent)
        {
            // A fixed 34-unit bar holding the P1 info, mana pool, resource badges, phase
            // indicators and the pinned advance button.
            GameObject bar = CardRenderer.CreatePanel(parent, "BottomBar", new Vector2(0, 34));
            bar.GetComponent<Image>().color = ColorUtil.BgPanel;
            CardRenderer.AddLayoutElement(bar, -1, 34);

            var layout = bar.AddComponent<HorizontalLayoutGroup>();
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = true;
            layout.spacing = 8;
            // Extra right padding for the fixed "Weiter >>" button overlay (it is pinned
            // to the right edge of bottomBar via its own RectTransform, NOT via layout
            // group, so the layout group doesn't know it's there - we need to reserve
            // physical space so labels/resource icons don't slide underneath it).
            layout.padding = new RectOffset(8, 108, 2, 2);
            // The advance button is 90 wide and pinned 8 in from the right edge, so it covers the
            // rightmost 98 units; the right padding of 108 leaves a further 10 units of gap before
            // laid-out content.
            layout.childAlignment = TextAnchor.MiddleCenter;

            GameObject p1i = CardRenderer.CreateText(bar.transform, "P1Info", "Player 1 - Deck: 0",
                11, ColorUtil.TextLight, TextAnchor.MiddleLeft);
            // A fixed 140-unit label; the three containers after it share the remaining width.
            CardRenderer.AddLayoutElement(p1i, preferredWidth: 140);
            p1InfoText = p1i.GetComponent<Text>();

            GameObject manaGO = new GameObject("ManaContainer", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            manaGO.transform.SetParent(bar.transform, false);
            var manaLayout = manaGO.GetComponent<HorizontalLayoutGroup>();
            manaLayout.childForceExpandWidth = false; manaLayout.childForceExpandHeight = false;
            manaLayout.spacing = 3; manaLayout.childAlignment = TextAnchor.MiddleLeft;
            // The mana, resource and phase areas have flexible widths 0.3, 0.3 and 0.4, so 1000
            // spare units split roughly into 300, 300 and 400.
            CardRenderer.AddLayoutElement(manaGO, -1, -1).flexibleWidth = 0.3f;
            manaContainer = manaGO.transform;

            // Resource area (tapped land icons - ready to be paid)
            GameObject resGO = new GameObject("ResourceContainer", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            resGO.transform.SetParent(bar.transform, false);
            var resLayout = resGO.GetComponent<HorizontalLayoutGroup>();
            resLayout.childForceExpandWidth = false; resLayout.childForceExpandHeight = false;
            resLayout.spacing = 2; resLayout.childAlignment = TextAnchor.MiddleLeft;
            CardRenderer.AddLayoutElement(resGO, -1, -1).flexibleWidth = 0.3f;
            resourceContainer = resGO.transform;

            // Phase indicators are centered in their own area of the bottom bar.
            GameObject phaseGO = new GameObject("PhaseContainer", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            phaseGO.transform.SetParent(bar.transform, false);
            var phaseLayout = phaseGO.GetComponent<HorizontalLayoutGroup>();
            phaseLayout.childForceExpandWidth = false; phaseLayout.childForceExpandHeight = false;
            phaseLayout.spacing = 3; phaseLayout.childAlignment = TextAnchor.MiddleCenter;
            CardRenderer.AddLayoutElement(phaseGO, -1, -1).flexibleWidth = 0.4f;
            phaseContainer = phaseGO.transform;

            // Fixed right button (no auto)
            btnAdvance = CreateFixedRightButton(bar.transform, "Weiter >>",
                ColorUtil.AccentGreen, () =>
                {
                    // Advancing goes through ExecuteAction with no arguments and a local callback
                    // that calls AdvancePhase.
                    gm.ExecuteAction("advance_phase", null, () => gm.AdvancePhase());
                });

            return bar;
        }

        GameObject CreateScrollableHand(Transform parent, string name, float height)
        {
            // The container's background is the board colour at half opacity, with a height fixed
            // by the caller: 204 for a face-up hand, 70 for a hidden one.
            GameObject container = CardRenderer.CreatePanel(parent, name, new Vector2(0, height));
            container.GetComponent<Image>().color = new Color(ColorUtil.BgBoard.r, ColorUtil.BgBoard.g, ColorUtil.BgBoard.b, 0.5f);
            CardRenderer.AddLayoutElement(container, -1, height);

            // Only horizontal scrolling is enabled, so a long hand scrolls sideways while the row
            // height stays fixed.
            var scroll = container.AddComponent<ScrollRect>();
            scroll.horizontal = true;
            scroll.vertical = false;

            GameObject viewport = CardRenderer.CreatePanel(container.transform, "Viewport", Vector2.zero);
            var vpRect = viewport.GetComponent<RectTransform>();
            vpRect.anchorMin = Vector2.zero; vpRect.anchorMax = Vector2.one;
            // The viewport fills the container minus a 6-unit inset left and right and 4 top and
            // bottom; RectMask2D clips cards scrolled beyond it.
            vpRect.offsetMin = new Vector2(6, 4); vpRect.offsetMax = new Vector2(-6, -4);
            viewport.GetComponent<Image>().color = Color.clear;
            // A transparent Image that is still a raycast target gives drags over empty parts of
            // the hand something to hit, so the ScrollRect above can receive them.
            viewport.GetComponent<Image>().raycastTarget = true;
            viewport.AddComponent<RectMask2D>();

            GameObject handContent = new GameObject("HandContent", typeof(RectTransform),
                typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter));
            handContent.transform.SetParent(viewport.transform, false);
            var hcRect = handContent.GetComponent<RectTransform>();
            // Anchored to the left edge with full height and a left-middle pivot, so the content
            // grows rightward as the ContentSizeFitter widens it to the cards' preferred width.
            hcRect.anchorMin = new Vector2(0, 0); hcRect.anchorMax = new Vector2(0, 1);
            hcRect.pivot = new Vector2(0, 0.5f);
            hcRect.offsetMin = Vector2.zero; hcRect.offsetMax = Vector2.zero;
            var layout = handContent.GetComponent<HorizontalLayoutGroup>();
            layout.childForceExpandWidth = false; layout.childForceExpandHeight = false;
            layout.spacing = 6; layout.childAlignment = TextAnchor.MiddleLeft;
            handContent.GetComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

            scroll.viewport = vpRect;
            // The ScrollRect scrolls the content inside the viewport; without both references it
            // would have nothing to move.
            scroll.content = hcRect;

            return container;
        }

        // ==================== REFRESH ====================

        public void RefreshBoard()
        {
            // Guards against a refresh before Start has cached GameManager.Instance.
            if (gm == null) return;

            // Top bar
            playerSwitchText.text = $"Player {gm.currentPlayer}'s turn";
            p2InfoText.text = $"Player 2 - Deck: {gm.player2.DeckCount}  GY: {gm.player2.GraveyardCount}";
            // Only player 2's line shows a graveyard count; player 1's line below shows only the
            // deck.
            roundText.GetComponent<Text>().text = $"Turn {gm.turnNumber}";

            // P1 info
            p1InfoText.text = $"Player 1 - Deck: {gm.player1.DeckCount}";

            // Hands
            // In online mode each player only sees their own hand
            bool hideP1Hand;
            bool hideP2Hand;
            // Online, each player sees only their own hand; as player 2, P1 is hidden and P2 is
            // shown. Offline, P1 is always shown and P2 only in test mode.
            if (gm.mode == GameManager.GameMode.Online)
            {
                hideP1Hand = gm.myPlayerNum != 1;
                hideP2Hand = gm.myPlayerNum != 2;
            }
            else
            {
                hideP1Hand = false;
                hideP2Hand = !gm.testMode;
            }
            // Both hands are rebuilt from scratch on every refresh; hidden ones get card backs
            // without buttons.
            RefreshHand(p1HandContent, gm.player1, 1, hideP1Hand);
            RefreshHand(p2HandContent, gm.player2, 2, hideP2Hand);

            // Battlefield
            RefreshLanes();

            // Sidebar piles
            RefreshDeck(p2DeckPile, gm.player2);
            // The piles are refreshed on every redraw, so deck counts, the top graveyard card and
            // its badge always follow the current state.
            RefreshDeck(p1DeckPile, gm.player1);
            RefreshGraveyard(p2GraveyardPile, gm.player2, 2);
            RefreshGraveyard(p1GraveyardPile, gm.player1, 1);

            // Mana & Resources (current player)
            RefreshMana();
            // Mana and resources always show the player whose turn it is, including in online
            // mode.
            RefreshResources();

            // Phase indicator
            RefreshPhaseIndicators();

            // Advance button - shown on the own turn, and to the defender in the block phase
            bool gameOver = gm.winner.HasValue;
            // Offline, isMyTurn is always true. Online with local player 2 while player 1 is
            // current, the button shows in the Block phase (isBlockPhase) and is hidden in the
            // Attack phase; after a win it is hidden in every case.
            bool isMyTurn = gm.mode != GameManager.GameMode.Online || gm.myPlayerNum == gm.currentPlayer;
            bool isBlockPhase = gm.phase == GamePhase.Block && gm.mode == GameManager.GameMode.Online && gm.myPlayerNum != gm.currentPlayer;
            // A single SetActive call per refresh, so the button's visibility always reflects the
            // state last drawn.
            btnAdvance.gameObject.SetActive(!gameOver && (isMyTurn || isBlockPhase));

            // Update resource selection panel if open
            if (resourceSelectionPanel != null && resourceSelectionPanel.activeSelf)
                RefreshResourceSelection();

            // Force immediate layout calculation so positions are available for animations
            Canvas.ForceUpdateCanvases();

            // Capture positions for animation system
            CapturePositionsForAnimation();

            // Game over dialog
            if (gm.winner != null)
            {
                // Online, gm.winner is compared with the local player number to choose the win or
                // loss text; offline, the winning player number is shown directly.
                string msg;
                if (gm.mode == GameManager.GameMode.Online)
                {
                    msg = (gm.winner == gm.myPlayerNum) ? "Du hast gewonnen!" : "Du hast verloren!";
                }
                else
                {
                    msg = $"Player {gm.winner} wins!";
                }
                // Each button closes the modal before calling into GameManager; online games offer
                // lobby and main menu, offline games only a new game.
                var buttons = new List<(string, Action)>();
                if (gm.mode == GameManager.GameMode.Online)
                {
                    buttons.Add(("To Lobby", () => { modal.Close(); gm.ShowLobby(); }));
                    buttons.Add(("Main Menu", () => { modal.Close(); gm.ShowMainMenu(); }));
                }
                else
                {
                    buttons.Add(("New Game", () => { modal.Close(); gm.InitializeGame(); }));
                }
                // Called on every refresh while gm.winner has a value.
                modal.Show(msg, buttons);
            }
        }

        void RefreshHand(Transform content, PlayerState player, int playerNum, bool hidden)
        {
            // A null content transform means the Find in BuildUI failed; the method logs and skips
            // this hand.
            if (content == null) { Debug.LogWarning($"[Keeps] RefreshHand P{playerNum}: content is NULL!"); return; }

            // DestroyImmediate removes the old cards at once rather than at the end of the frame,
            // so childCount and the layout rebuild below see only the new cards; iterating
            // backwards keeps the child indices valid while removing.
            for (int i = content.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(content.GetChild(i).gameObject);

            for (int i = 0; i < player.hand.Count; i++)
            {
                CardData card = player.hand[i];
                if (hidden)
                {
                    // One card back per card in hand, so the opponent still sees the count, but no
                    // button is attached.
                    CardRenderer.CreateHiddenCard(content);
                }
                else
                {
                    // Face-up cards get a Button opening the action menu and a hover effect;
                    // hidden ones get neither.
                    GameObject go = CardRenderer.CreateHandCard(card, content);
                    var btn = go.AddComponent<Button>();
                    int capturedIdx = i;
                    // The index is copied into a local so each button keeps its own value; the
                    // click handler acts on this index even if the hand has changed since.
                    btn.onClick.AddListener(() => ShowCardActions(card, capturedIdx, playerNum));

                    // Add hover effect
                    go.AddComponent<CardHoverEffect>();
                }
            }
            // Logs the hand count and child count so a mismatch between state and drawn cards is
            // visible in the console.
            Debug.Log($"[Keeps] RefreshHand P{playerNum}: {player.hand.Count} cards, hidden={hidden}, children={content.childCount}");

            // Force layout rebuild
            var rect = content.GetComponent<RectTransform>();
            // Forcing the rebuild updates the content's width immediately, so the ScrollRect and
            // the position snapshot taken later in RefreshBoard use the new size.
            LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
        }

        void RefreshLanes()
        {
            // Each lane is rebuilt in the order P2 keep, P2 armies, P1 armies, P1 keep; army
            // GameObjects are recreated on every refresh.
            for (int i = 0; i < 3; i++)
            {
                // P2 Keep slot
                RefreshKeep(p2KeepSlots[i], gm.player2.keeps[i], 2, i);

                // P2 Armies
                ClearChildren(p2ArmyContainers[i]);
                for (int j = 0; j < gm.player2.lanes[i].Count; j++)
                {
                    // The CardInstance is captured directly by the click handler, while lane and
                    // index are captured as copies made in this iteration.
                    var army = gm.player2.lanes[i][j];
                    GameObject go = CardRenderer.CreateBoardArmy(army, p2ArmyContainers[i]);

                    // Highlight Jump armies during P2 upkeep
                    if (gm.phase == GamePhase.Upkeep && gm.currentPlayer == 2 && army.HasKeyword("Jump"))
                    {
                        // The glow marks the same armies for which ShowArmyActions offers Jump
                        // entries: upkeep phase, army owned by the current player, and the Jump
                        // keyword.
                        CardRenderer.AddOutline(go, ColorUtil.GoldAccent, 3f);
                        go.AddComponent<KeepGlowEffect>(); // Add glow for jump-able armies
                    }

                    var btn = go.AddComponent<Button>();
                    int lane = i, armyIdx = j;
                    // Listeners are recreated on every refresh, so the captured lane and army
                    // index match the lists as they were at the last redraw.
                    btn.onClick.AddListener(() => ShowArmyActions(army, 2, lane, armyIdx));
                }

                // P1 Armies
                ClearChildren(p1ArmyContainers[i]);
                for (int j = 0; j < gm.player1.lanes[i].Count; j++)
                {
                    var army = gm.player1.lanes[i][j];
                    // P1 armies are built exactly like P2's, only with player 1's lanes and
                    // container.
                    GameObject go = CardRenderer.CreateBoardArmy(army, p1ArmyContainers[i]);

                    // Highlight Jump armies during P1 upkeep
                    if (gm.phase == GamePhase.Upkeep && gm.currentPlayer == 1 && army.HasKeyword("Jump"))
                    {
                        CardRenderer.AddOutline(go, ColorUtil.GoldAccent, 3f);
                        go.AddComponent<KeepGlowEffect>();
                    }

                    var btn = go.AddComponent<Button>();
                    int lane = i, armyIdx = j;
                    // Clicking any army, own or enemy, opens ShowArmyActions, which decides from
                    // phase and ownership which entries to offer.
                    btn.onClick.AddListener(() => ShowArmyActions(army, 1, lane, armyIdx));
                }

                // P1 Keep slot
                RefreshKeep(p1KeepSlots[i], gm.player1.keeps[i], 1, i);
            }
        }
        
        void RefreshKeep(Transform keepSlot, KeepState keep, int playerNum, int laneIdx)
        {
            // Clears the old keep bar; the slot's Button component stays and is reconfigured
            // below.
            ClearChildren(keepSlot);

            // Check if this keep can use an active ability right now
            bool canUseAbility = playerNum == gm.currentPlayer
                && KeepEffects.CanUseClickAbility(keep, gm.phase);

            // canUseAbility is true only for the current player's keeps whose click ability
            // KeepEffects allows in the current phase; CreateKeepBar receives it to mark the bar.
            GameObject keepGO = CardRenderer.CreateKeepBar(keep, keepSlot, canUseAbility);
            // The bar is stretched to fill the 55-unit slot exactly, since the slot has no layout
            // group to size it.
            var rect = keepGO.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            var btn = keepSlot.GetComponent<Button>();
            // A destroyed keep loses its listeners and is made non-interactable; if the slot never
            // had a Button, none is added.
            if (keep.IsDestroyed)
            {
                // Destroyed keeps cannot be interacted with
                if (btn != null)
                {
                    btn.onClick.RemoveAllListeners();
                    btn.interactable = false;
                }
                return;
            }

            // The Button is added on first use and reused afterwards; RemoveAllListeners ensures a
            // single click handler even after many refreshes.
            if (btn == null) btn = keepSlot.gameObject.AddComponent<Button>();
            btn.onClick.RemoveAllListeners();
            btn.onClick.AddListener(() => ShowKeepActions(keep, playerNum, laneIdx));
            btn.interactable = true;
        }

        void ShowKeepActions(KeepState keep, int playerNum, int laneIdx)
        {
            // Entries are appended in order: activation first, then the ability; if neither
            // applies, a lone OK entry closes the modal.
            var actions = new List<(string, Action)>();
            PlayerState player = gm.GetPlayer(playerNum);

            // If keep is not yet activated, show activation option
            if (playerNum == gm.currentPlayer && !keep.isActivated && gm.phase == GamePhase.Build
                && keep.card != null)
            {
                string costStr = keep.card.CostString;
                // CanPotentiallyPay allows the entry when untapped resources could still cover the
                // cost; TryActivateKeep then chooses between paying directly and opening the
                // selection panel.
                bool canPay = player.CanPotentiallyPay(keep.card.manaCost, keep.card.colorlessCost);
                if (canPay)
                {
                    actions.Add(($"Activate ({costStr})", () =>
                    {
                        modal.Close();
                        TryActivateKeep(keep.card, playerNum, laneIdx);
                    }));
                }
            }

            // If keep has an active ability available, show it
            if (playerNum == gm.currentPlayer && KeepEffects.CanUseClickAbility(keep, gm.phase))
            {
                // The ability entry is offered under the same test that RefreshKeep passes to the
                // keep bar.
                string abilityDesc = KeepEffects.GetAbilityDescription(keep);
                actions.Add(($"Ability: {abilityDesc}", () =>
                {
                    modal.Close();
                    gm.ExecuteAction("use_keep_ability", new Dictionary<string, object> { { "lane", laneIdx } }, () =>
                        gm.UseKeepAbility(playerNum, laneIdx));
                }));
            }

            // The status label shows Activated or Hidden; it is independent of whether the card
            // itself is revealed in the modal.
            string status = keep.isActivated ? "Activated" : "Hidden";

            if (actions.Count == 0)
                actions.Add(("OK", () => modal.Close()));

            // The keep's card is shown if it is revealed, if it belongs to the local player (online)
            // or the current player (offline), or in test mode; otherwise only the name and health
            // appear.
            if (keep.card != null && (keep.isRevealed || playerNum == (gm.mode == GameManager.GameMode.Online ? gm.myPlayerNum : gm.currentPlayer) || gm.testMode))
            {
                // Offline with player 1 to move, clicking a P2 keep that is not revealed shows
                // only its name and health unless test mode is on, because playerNum 2 differs
                // from the current player 1.
                modal.ShowWithCard($"{keep.name} ({keep.currentHealth}/{keep.maxHealth}) - {status}", keep.card, actions);
            }
            else
            {
                modal.Show($"{keep.name} ({keep.currentHealth}/{keep.maxHealth}) - {status}", actions);
            }
        }

        void TryActivateKeep(CardData keepCard, int playerNum, int lane)
        {
            // The keep card's cost is checked in three tiers: the pool already covers it,
            // resources could cover it, or neither.
            PlayerState player = gm.GetPlayer(playerNum);

            // Check if we can pay directly
            if (player.CanPayCost(keepCard.manaCost, keepCard.colorlessCost))
            {
                // Paying straight from the pool skips the panel; an error string from ActivateKeep
                // is only logged.
                gm.ExecuteAction("activate_keep", new Dictionary<string, object> { { "lane", lane } }, () =>
                {
                    string err = gm.ActivateKeep(playerNum, lane);
                    if (err != null) Debug.LogWarning(err);
                });
            }
            else if (player.CanPotentiallyPay(keepCard.manaCost, keepCard.colorlessCost))
            {
                // A hand index of -1 is stored because the keep card is not in the hand; the lane
                // is what the stored activation action uses.
                ShowResourceSelection(keepCard, -1, playerNum, lane, () =>
                {
                    gm.ExecuteAction("activate_keep", new Dictionary<string, object> { { "lane", lane } }, () =>
                    {
                        string err = gm.ActivateKeep(playerNum, lane);
                        if (err != null) Debug.LogWarning(err);
                    });
                });
            }
            else
            {
                // With no way to pay, nothing happens beyond a log warning.
                Debug.LogWarning("Not enough resources for keep activation.");
            }
        }

        void RefreshDeck(Transform pile, PlayerState player)
        {
            // Clears the previous count badge; the pile's own Image is restyled in place.
            ClearChildren(pile);
            Image pileImg = pile.GetComponent<Image>();
            // A non-empty deck shows the card back, or a dark brown fill when the back sprite does
            // not load; an empty deck shows the plain dark pile.
            if (player.DeckCount > 0)
            {
                Sprite backSprite = CardRenderer.LoadCardBack();
                if (backSprite != null)
                {
                    pileImg.sprite = backSprite;
                    pileImg.type = Image.Type.Simple;
                    pileImg.preserveAspect = true;
                    pileImg.color = Color.white;
                }
                else
                {
                    pileImg.sprite = null;
                    pileImg.color = new Color(0.2f, 0.15f, 0.1f);
                }
            }
            else
            {
                pileImg.sprite = null;
                pileImg.color = ColorUtil.BgDark;
            }

            // Count badge over the pile
            GameObject badge = CardRenderer.CreatePanel(pile, "Count", Vector2.zero);
            badge.GetComponent<Image>().color = new Color(0, 0, 0, 0.7f);
            var badgeRect = badge.GetComponent<RectTransform>();
            // On the 70x98 pile, anchors from 0.15 to 0.85 across and 0.3 to 0.7 up give a centred
            // badge about 49 by 39 units.
            badgeRect.anchorMin = new Vector2(0.15f, 0.3f);
            badgeRect.anchorMax = new Vector2(0.85f, 0.7f);
            badgeRect.offsetMin = Vector2.zero;
            badgeRect.offsetMax = Vector2.zero;
            GameObject txt = CardRenderer.CreateText(badge.transform, "Label", player.DeckCount.ToString(), 14,
                Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            StretchToParent(txt);
        }

        void RefreshGraveyard(Transform pile, PlayerState player, int playerNum)
        {
            // Same structure as RefreshDeck, but the pile shows the art of the last graveyard
            // entry, the most recently added one.
            ClearChildren(pile);
            Image pileImg = pile.GetComponent<Image>();
            if (player.graveyard.Count > 0)
            {
                // The last entry in the graveyard list is treated as the top of the pile.
                var topEntry = player.graveyard[player.graveyard.Count - 1];
                // When the art fails to load, the pile falls back to the panel colour without a
                // sprite.
                Sprite artSprite = CardRenderer.LoadArt(topEntry.card.artFilename);
                if (artSprite != null)
                {
                    pileImg.sprite = artSprite;
                    pileImg.type = Image.Type.Simple;
                    pileImg.preserveAspect = true;
                    pileImg.color = Color.white;
                }
                else
                {
                    pileImg.sprite = null;
                    pileImg.color = ColorUtil.BgPanel;
                }

                // Count badge over the pile
                GameObject badge = CardRenderer.CreatePanel(pile, "Count", Vector2.zero);
                badge.GetComponent<Image>().color = new Color(0, 0, 0, 0.7f);
                var badgeRect = badge.GetComponent<RectTransform>();
                badgeRect.anchorMin = new Vector2(0.15f, 0.3f);
                badgeRect.anchorMax = new Vector2(0.85f, 0.7f);
                badgeRect.offsetMin = Vector2.zero;
                badgeRect.offsetMax = Vector2.zero;
                GameObject txt = CardRenderer.CreateText(badge.transform, "Label", player.graveyard.Count.ToString(), 14,
                    Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
                StretchToParent(txt);
            }
            else
            {
                pileImg.sprite = null;
                pileImg.color = ColorUtil.BgDark;
                // An empty graveyard shows a small grey placeholder label instead of a badge.
                GameObject txt = CardRenderer.CreateText(pile, "Empty", "Leer", 9,
                    ColorUtil.TextGray, TextAnchor.MiddleCenter);
                StretchToParent(txt);
            }

            // Clickable for full graveyard view
            var pileBtn = pile.GetComponent<Button>();
            // The Button is added once and reused, with its listeners reset every refresh.
            if (pileBtn == null) pileBtn = pile.gameObject.AddComponent<Button>();
            pileBtn.onClick.RemoveAllListeners();
            // The handler looks up the player again when clicked, so the modal shows the
            // graveyard's contents at click time; an empty graveyard opens nothing.
            pileBtn.onClick.AddListener(() =>
            {
                PlayerState p = gm.GetPlayer(playerNum);
                if (p.graveyard.Count > 0) modal.ShowGraveyard(playerNum, p.graveyard, gm);
            });
        }

        void RefreshMana()
        {
            // Only colours with a positive amount get an icon; zero entries in the pool are
            // skipped.
            ClearChildren(manaContainer);
            foreach (var kv in gm.CurrentPlayer.manaPool)
            {
                if (kv.Value > 0) CardRenderer.CreateManaIcon(kv.Key, kv.Value, manaContainer);
            }
        }

        void RefreshResources()
        {
            // Each resource gets an 18x18 badge in its colour, drawn at 30% opacity when tapped.
            ClearChildren(resourceContainer);
            // Current player's free resources
            PlayerState player = gm.CurrentPlayer;
            for (int i = 0; i < player.resources.Count; i++)
            {
                ResourceSlot res = player.resources[i];
                Color resColor = ColorUtil.CardColors[res.color];
                GameObject badge = CardRenderer.CreatePanel(resourceContainer, "Res", new Vector2(18, 18));
                badge.GetComponent<Image>().color = res.tapped ? new Color(resColor.r, resColor.g, resColor.b, 0.3f) : resColor;
                CardRenderer.AddLayoutElement(badge, preferredWidth: 18, preferredHeight: 18);

                // Check if resource has Recuperate ability
                bool hasRecuperate = false;
                if (res.card != null)
                {
                    foreach (string kw in res.card.keywords)
                    {
                        // The keyword prefix is matched case-insensitively; only the first
                        // matching keyword matters, since the loop stops there.
                        if (kw.StartsWith("Recuperate:", StringComparison.OrdinalIgnoreCase)) { hasRecuperate = true; break; }
                    }
                }

                // Add click handler for Recuperate if applicable
                if (hasRecuperate && !res.tapped && gm.phase == GamePhase.Build && gm.currentPlayer == player.playerNum)
                {
                    // Only untapped Recuperate resources in the Build phase get the gold outline,
                    // the glow and a click handler; all other badges are display-only.
                    CardRenderer.AddOutline(badge, ColorUtil.GoldAccent, 2f);
                    badge.AddComponent<KeepGlowEffect>();
                    var resBtn = badge.AddComponent<Button>();
                    int capturedIdx = i;
                    // The resource index is copied per iteration so each badge opens the menu for
                    // its own slot.
                    resBtn.onClick.AddListener(() => ShowRecuperateActions(capturedIdx, player.playerNum));
                }
            }
        }

        void ShowRecuperateActions(int resourceIndex, int playerNum)
        {
            PlayerState player = gm.GetPlayer(playerNum);
            // The index comes from the badge that was clicked; the resource list is read again at
            // click time.
            ResourceSlot res = player.resources[resourceIndex];
            CardData card = res.card;

            var actions = new List<(string, Action)>();

            // Army resources go back to a lane, tactics are played directly
            if (card.cardType == CardType.Army)
            {
                // Army cards are offered one entry per lane holding fewer than 4 armies; with lane
                // counts 4, 1 and 0 the entries are for lanes 2 and 3.
                for (int i = 0; i < 3; i++)
                {
                    if (player.lanes[i].Count < 4)
                    {
                        int cl = i;
                        actions.Add(($"Recuperate to Lane {i + 1}", () =>
                        {
                            modal.Close();
                            TryRecuperate(card, resourceIndex, playerNum, cl);
                        }));
                    }
                }
            }
            else if (card.cardType == CardType.Tactic)
            {
                actions.Add(($"Recuperate Tactic: {card.name}", () =>
                {
                    modal.Close();
                    // A tactic has no lane, so 0 is passed as a fixed value.
                    TryRecuperate(card, resourceIndex, playerNum, 0);
                }));
            }

            if (actions.Count == 0)
            {
                // Card types other than army or tactic, or an army with every lane full, end up
                // with only this closing entry.
                actions.Add(("Cannot recuperate now", () => modal.Close()));
            }

            modal.ShowWithCard($"Recuperate: {card.name}", card, actions);
        }

        void TryRecuperate(CardData card, int resourceIndex, int playerNum, int lane)
        {
            // Check recuperate cost from keywords
            int recuperateCost = 0;
            foreach (string kw in card.keywords)
            {
                if (kw.StartsWith("Recuperate:", StringComparison.OrdinalIgnoreCase))
                {
                    // "Recuperate:" is 11 characters long, so the substring is the text after the
                    // colon: "Recuperate:2" gives 2. If parsing fails, TryParse sets the cost to 0
                    // and the action runs without any payment step.
                    int.TryParse(kw.Substring(11), out recuperateCost);
                    break;
                }
            }

            PlayerState player = gm.GetPlayer(playerNum);
            // Recuperate has a colorless cost, paid with other untapped resources
            var emptyMana = new Dictionary<CardColor, int>();

            // A cost of 0, or one the pool already covers, runs the action straight away with the
            // resource index and lane as arguments.
            if (recuperateCost == 0 || player.CanPayCost(emptyMana, recuperateCost))
            {
                gm.ExecuteAction("recuperate", new Dictionary<string, object> { { "resource_index", resourceIndex }, { "lane", lane } }, () =>
                {
                    string err = gm.Recuperate(playerNum, resourceIndex, lane);
                    if (err != null) Debug.LogWarning(err);
                });
            }
            else
            {
                // Show resource selection for colorless cost
                CardData costCard = new CardData { colorlessCost = recuperateCost, manaCost = new Dictionary<CardColor, int>(), keywords = new List<string>(), name = card.name };
                ShowResourceSelection(costCard, -1, playerNum, lane, () =>
                {
                    gm.ExecuteAction("recuperate", new Dictionary<string, object> { { "resource_index", resourceIndex }, { "lane", lane } }, () =>
                    {
                        string err = gm.Recuperate(playerNum, resourceIndex, lane);
                        if (err != null) Debug.LogWarning(err);
                    });
                });
            }
        }

        void RefreshPhaseIndicators()
        {
            ClearChildren(phaseContainer);
            // The seven phases are drawn in this fixed order whatever the current phase; the
            // current one is drawn gold with black text.
            GamePhase[] phases = { GamePhase.Draw, GamePhase.Upkeep, GamePhase.Attack,
                                   GamePhase.Block, GamePhase.Damage, GamePhase.Build, GamePhase.End };
            foreach (var p in phases)
            {
                bool isCurrent = gm.phase == p;
                GameObject go = CardRenderer.CreatePanel(phaseContainer, p.ToString(), new Vector2(42, 22));
                go.GetComponent<Image>().color = isCurrent ? ColorUtil.GoldAccent : ColorUtil.BgDark;
                CardRenderer.AddLayoutElement(go, preferredWidth: 42, preferredHeight: 22);

                Color textColor = isCurrent ? ColorUtil.TextBlack : ColorUtil.TextGray;
                // Labels come from ColorUtil.PhaseNames, keyed by the enum name; each phase listed
                // here must be a key there, or the dictionary indexer throws.
                GameObject txt = CardRenderer.CreateText(go.transform, "Label", ColorUtil.PhaseNames[p.ToString()], 9,
                    textColor, TextAnchor.MiddleCenter, FontStyle.Bold);
                StretchToParent(txt);
            }
        }

        void ShowCardActions(CardData card, int handIndex, int playerNum)
        {
            // The menu is assembled section by section (resource play, army placement, spells,
            // mana conversion); every section whose conditions hold adds its entries.
            var actions = new List<(string, Action)>();
            PlayerState player = gm.GetPlayer(playerNum);

            // Play as resource
            if (playerNum == gm.currentPlayer && !player.hasPlayedResource)
            {
                // A card can be played as a resource only by the current player, once per turn as
                // tracked by hasPlayedResource, and only in the Upkeep or Build phase.
                if (gm.phase == GamePhase.Upkeep || gm.phase == GamePhase.Build)
                {
                    actions.Add(($"Play as {ColorUtil.ColorNames[card.primaryColor]} resource", () =>
                    {
                        modal.Close();
                        gm.ExecuteAction("play_resource", new Dictionary<string, object>
                        {
                            { "hand_index", handIndex }, { "color", card.primaryColor.ToString().ToLower() }
                        }, () => gm.PlayResource(playerNum, handIndex));
                    }));
                }
            }

            // Play card to lane
            bool canPlayCards = (gm.phase == GamePhase.Build) ||
                (gm.phase == GamePhase.Upkeep && card.HasKeyword("QuickCall"));
            // Armies normally need the Build phase, but QuickCall also allows Upkeep. One entry is
            // offered per lane with fewer than 4 armies; with lane counts 4, 2 and 0, only lanes 2
            // and 3 appear.
            if (card.cardType == CardType.Army && canPlayCards && playerNum == gm.currentPlayer)
            {
                for (int lane = 0; lane < 3; lane++)
                {
                    if (player.lanes[lane].Count < 4)
                    {
                        int l = lane;
                        actions.Add(($"Play on lane {lane + 1}", () =>
                        {
                            modal.Close();
                            // TryPlayCard runs the wrapped ExecuteAction at once when the pool
                            // covers the cost, or stores it for the selection panel's Play button.
                            TryPlayCard(card, handIndex, playerNum, l, () =>
                            {
                                gm.ExecuteAction("play_army", new Dictionary<string, object>
                                {
                                    { "hand_index", handIndex }, { "lane", l }
                                }, () =>
                                {
                                    // An error string returned by PlayArmy is only logged, never
                                    // shown to the player.
                                    string err = gm.PlayArmy(playerNum, handIndex, l);
                                    if (err != null) Debug.LogWarning(err);
                                });
                            });
                        }));
                    }
                }
            }

            // Play tactic - may need target selection
            if (card.cardType == CardType.Tactic && gm.phase == GamePhase.Build && playerNum == gm.currentPlayer)
                AddTargetedSpellActions(actions, card, handIndex, playerNum, false);

            // Play reaction - may need target selection
            if (card.cardType == CardType.Reaction && playerNum == gm.currentPlayer)
                AddTargetedSpellActions(actions, card, handIndex, playerNum, true);

            // Mana conversion
            if (playerNum == gm.currentPlayer)
            {
                // All conversion entries read this pool as it is when the menu opens; the
                // conversions themselves happen later through ExecuteAction.
                Dictionary<CardColor, int> mana = gm.GetPlayer(playerNum).manaPool;
                CardColor[] basicColors = { CardColor.Waffen, CardColor.Macht, CardColor.Laender, CardColor.Glaube, CardColor.Wissen };

                // Gold → basic color (1 Gold with an active Marketplace, as ConvertMana charges)
                int goldCost = gm.GetPlayer(playerNum).keeps.Exists(k => k.isActivated && !k.IsDestroyed && k.card?.name == "Marketplace") ? 1 : 2;
                // With 1 Gold and an active, undestroyed Marketplace keep, goldCost is 1 and five
                // entries appear, one per basic colour; without it, 2 Gold are needed.
                if (mana.GetValueOrDefault(CardColor.Gold, 0) >= goldCost)
                {
                    foreach (var cc in basicColors)
                    {
                        actions.Add(($"{goldCost} Gold → 1 {ColorUtil.ColorNames[cc]}", () =>
                        {
                            modal.Close();
                            gm.ExecuteAction("convert_mana", new Dictionary<string, object>
                            {
                                { "from_color", "gold" }, { "to_color", cc.ToString().ToLower() }
                            }, () => gm.ConvertMana(playerNum, CardColor.Gold, cc));
                        }));
                    }
                }

                // 2 basic → 1 gold
                foreach (var cc in basicColors)
                {
                    // One entry per basic colour holding at least 2 mana of that colour.
                    if (mana.GetValueOrDefault(cc, 0) >= 2)
                    {
                        actions.Add(($"2 {ColorUtil.ColorNames[cc]} → 1 Gold", () =>
                        {
                            modal.Close();
                            gm.ExecuteAction("convert_mana", new Dictionary<string, object>
                            {
                                { "from_color", cc.ToString().ToLower() }, { "to_color", "gold" }
                            }, () => gm.ConvertMana(playerNum, cc, CardColor.Gold));
                        }));
                    }
                }

                // 2 different basic → 1 gold
                for (int a = 0; a < basicColors.Length; a++)
                {
                    // Starting b at a + 1 lists each unordered pair once, so five colours give at
                    // most 10 entries; a pool with 1 of the first and 1 of the second basic colour
                    // offers exactly that pair.
                    for (int b = a + 1; b < basicColors.Length; b++)
                    {
                        CardColor colorA = basicColors[a], colorB = basicColors[b];
                        if (mana.GetValueOrDefault(colorA, 0) >= 1 && mana.GetValueOrDefault(colorB, 0) >= 1)
                        {
                            actions.Add(($"1 {ColorUtil.ColorNames[colorA]} + 1 {ColorUtil.ColorNames[colorB]} → 1 Gold", () =>
                            {
                                modal.Close();
                                gm.ExecuteAction("convert_mana", new Dictionary<string, object>
                                {
                                    { "from_color", colorA.ToString().ToLower() },
                                    { "to_color", "gold" },
                                    { "from_color2", colorB.ToString().ToLower() }
                                }, () => gm.ConvertMana(playerNum, colorA, CardColor.Gold, colorB));
                            }));
                        }
                    }
                }

                // Resource token (player 2) → 1 mana of a chosen colour, once
                if (gm.GetPlayer(playerNum).resourceToken)
                {
                    // A resource token offers one entry for every key in ColorUtil.ColorNames.
                    foreach (var cc in ColorUtil.ColorNames.Keys)
                    {
                        actions.Add(($"Resource token → 1 {ColorUtil.ColorNames[cc]}", () =>
                        {
                            modal.Close();
                            gm.ExecuteAction("use_resource_token", new Dictionary<string, object>
                            {
                                { "color", cc.ToString().ToLower() }
                            }, () => gm.UseResourceToken(playerNum, cc));
                        }));
                    }
                }
            }

            // If no section applied, for example for another player's card, the menu offers only a
            // closing OK.
            if (actions.Count == 0) actions.Add(("OK", () => modal.Close()));

            string typeName = ColorUtil.TypeNames[card.cardType];
            // ColorUtil.TypeNames must hold every card type, since the indexer is used without a
            // fallback.
            modal.ShowWithCard($"{card.name} ({typeName})", card, actions);
        }

        void AddTargetedSpellActions(List<(string, Action)> actions, CardData card, int handIndex,
            int playerNum, bool isReaction)
        {
            // Enemy targets come from gm.OpposingPlayer, while own targets come from the player
            // who owns the card.
            PlayerState opp = gm.OpposingPlayer;
            PlayerState player = gm.GetPlayer(playerNum);
            // Spell targeting handled via modal selection buttons below

            // Targeting depends on the spell's name
            string spellName = card.name;

            // Target an enemy army (K-Strategy, Growth: an own army); Injust Judgement's and Growth's
            // target is optional
            if (spellName is "Assassination" or "Disease" or "Great Arguments" or "Embargo" or "Democratic Vote"
                or "Injust Judgement" or "K-Strategy" or "Growth")
            {
                // K-Strategy and Growth target the caster's own armies; the other listed spells
                // target the opponent's armies.
                PlayerState side = spellName is "K-Strategy" or "Growth" ? player : opp;
                for (int lane = 0; lane < 3; lane++)
                {
                    for (int ti = 0; ti < side.lanes[lane].Count; ti++)
                    {
                        var target = side.lanes[lane][ti];
                        int cl = lane; int ca = ti;
                        // The displayed health is defense minus damage counters: an army with
                        // defense 5 and 2 damage is shown as [attack/3].
                        int remHp = target.data.defense - target.damageCounters;
                        actions.Add(($"{card.name} on {target.data.name} [{target.data.attack}/{remHp}] Lane {lane + 1}", () =>
                        {
                            modal.Close();
                            TryPlaySpellWithTarget(card, handIndex, playerNum, isReaction, cl, ca);
                        }));
                    }
                }
                // Injust Judgement and Growth do not return here. They pass the later groups,
                // whose names do not match, and reach the untargeted entry at the end, which makes
                // their target optional.
                if (spellName is not ("Injust Judgement" or "Growth")) return;
            }

            // Target a lane
            if (spellName is "R-Strategy" or "Call of the Wild")
            {
                // Lane spells get one entry per lane regardless of what the lane holds, with army
                // index -1.
                for (int lane = 0; lane < 3; lane++)
                {
                    int cl = lane;
                    actions.Add(($"{card.name} on Lane {lane + 1}", () =>
                    {
                        modal.Close();
                        TryPlaySpellWithTarget(card, handIndex, playerNum, isReaction, cl, -1);
                    }));
                }
                // Lane spells return, so they are never offered without a lane.
                return;
            }

            // Target an enemy army, or the enemy keep of a lane
            if (spellName is "Chop" or "Arrow" or "Coordinated Attack" or "Sabotage")
            {
                // Each lane lists its enemy armies first, then that lane's enemy keep if it is
                // still standing.
                for (int lane = 0; lane < 3; lane++)
                {
                    for (int ti = 0; ti < opp.lanes[lane].Count; ti++)
                    {
                        var target = opp.lanes[lane][ti];
                        int cl = lane; int ca = ti;
                        int remHp = target.data.defense - target.damageCounters;
                        actions.Add(($"{card.name} on {target.data.name} [{target.data.attack}/{remHp}] Lane {lane + 1}", () =>
                        {
                            modal.Close();
                            TryPlaySpellWithTarget(card, handIndex, playerNum, isReaction, cl, ca);
                        }));
                    }
                    // An index outside the lane's armies (-1) hits that lane's keep.
                    KeepState k = opp.keeps[lane];
                    int kl = lane;
                    if (!k.IsDestroyed)
                        actions.Add(($"{card.name} on {k.name} Lane {lane + 1}", () =>
                        {
                            modal.Close();
                            TryPlaySpellWithTarget(card, handIndex, playerNum, isReaction, kl, -1);
                        }));
                }
                return;
            }

            // Target an own keep: a damaged one for First Aid (optional), a standing one for Hail Mary!
            if (spellName is "First Aid" or "Hail Mary!")
            {
                // Hail Mary! offers every standing own keep; First Aid offers only standing keeps
                // below full health.
                bool sacrifice = spellName == "Hail Mary!";
                for (int lane = 0; lane < 3; lane++)
                {
                    KeepState k = player.keeps[lane];
                    // Only keeps that are still standing (and, to be healed, below full health)
                    // are offered.
                    if (!k.IsDestroyed && (sacrifice || k.currentHealth < k.maxHealth))
                    {
                        int cl = lane;
                        actions.Add((sacrifice ? $"{card.name} on {k.name} Lane {lane + 1}"
                            : $"{k.name} heilen ({k.currentHealth}/{k.maxHealth}) Lane {lane + 1}", () =>
                        {
                            modal.Close();
                            TryPlaySpellWithTarget(card, handIndex, playerNum, isReaction, cl, -1);
                        }));
                    }
                }
                // First Aid continues to the untargeted entry below; Hail Mary! does not.
                if (sacrifice) return;
            }

            // Other spells need no target; an optional one may be left out
            string actionName = isReaction ? "Play reaction" : "Play tactic";
            // Every spell not caught by a returning group ends here, so a spell whose name matches
            // no group gets only this entry, with lane and index -1.
            actions.Add((actionName, () =>
            {
                modal.Close();
                TryPlaySpellWithTarget(card, handIndex, playerNum, isReaction, -1, -1);
            }));
        }

        void TryPlaySpellWithTarget(CardData card, int handIndex, int playerNum, bool isReaction,
            int targetLane, int targetIndex)
        {
            // Lane -1 is passed because spells occupy no lane; the cost check and payment panel
            // work exactly as for armies.
            TryPlayCard(card, handIndex, playerNum, -1, () =>
            {
                if (isReaction)
                {
                    // Target keys are added only for non-negative values, while the local call
                    // receives the raw -1s. A keep target at lane 1 sends target_lane 1 and no
                    // target_index.
                    var args = new Dictionary<string, object> { { "hand_index", handIndex } };
                    if (targetLane >= 0) args["target_lane"] = targetLane;
                    if (targetIndex >= 0) args["target_index"] = targetIndex;
                    gm.ExecuteAction("play_reaction", args, () =>
                        gm.PlayReaction(playerNum, handIndex, targetLane, targetIndex));
                }
                else
                {
                    var args = new Dictionary<string, object> { { "hand_index", handIndex } };
                    if (targetLane >= 0) args["target_lane"] = targetLane;
                    if (targetIndex >= 0) args["target_index"] = targetIndex;
                    gm.ExecuteAction("play_tactic", args, () =>
                        gm.PlayTactic(playerNum, handIndex, targetLane, targetIndex));
                }
            });
        }

        void ShowArmyActions(CardInstance army, int playerNum, int laneIdx, int armyIdx)
        {
            var actions = new List<(string, Action)>();
            // Remaining health is defense minus damage counters and is shown in the modal title.
            int remHp = army.data.defense - army.damageCounters;

            // Attack phase: declare attacker (vs Keep or enemy armies)
            if (gm.phase == GamePhase.Attack && playerNum == gm.currentPlayer && gm.IsMyTurn(playerNum) && !army.isExhausted)
            {
                // Attack Keep
                actions.Add(($"Keep auf Lane {laneIdx + 1} angreifen", () =>
                {
                    // Attacking the keep sends target_index equal to the army's own lane, since
                    // each lane has exactly one enemy keep.
                    modal.Close();
                    gm.ExecuteAction("declare_attacker", new Dictionary<string, object>
                    {
                        { "lane", laneIdx }, { "army_index", armyIdx },
                        { "target_type", "keep" }, { "target_index", laneIdx }
                    }, () => gm.DeclareAttacker(playerNum, laneIdx, armyIdx));
                }));

                // Attack enemy armies in same lane
                var opp = gm.OpposingPlayer;
                // Only enemy armies in the same lane are candidates, and of those only exhausted
                // ones.
                for (int enemyIdx = 0; enemyIdx < opp.lanes[laneIdx].Count; enemyIdx++)
                {
                    var enemy = opp.lanes[laneIdx][enemyIdx];
                    if (enemy.isExhausted) // Can only attack exhausted armies
                    {
                        int capturedEnemyIdx = enemyIdx;
                        int remEnemyHp = enemy.data.defense - enemy.damageCounters;
                        actions.Add(($"{enemy.data.name} [{enemy.data.attack}/{remEnemyHp}] angreifen", () =>
                        {
                            modal.Close();
                            gm.ExecuteAction("declare_attacker", new Dictionary<string, object>
                            {
                                { "lane", laneIdx }, { "army_index", armyIdx },
                                { "target_type", "army" }, { "target_index", capturedEnemyIdx }
                            }, () => gm.DeclareArmyAttacker(playerNum, laneIdx, armyIdx, capturedEnemyIdx));
                        }));
                    }
                }
            }

            // Block phase: declare blocker
            if (gm.phase == GamePhase.Block && playerNum != gm.currentPlayer && gm.CanIBlock(playerNum) && !army.isExhausted)
            {
                // Blocks are offered by the non-current player's unexhausted armies against
                // pending attackers in the same lane that have no blocker yet, with one entry per
                // such attacker.
                if (gm.pendingAttackers.Count > 0)
                {
                    for (int ai = 0; ai < gm.pendingAttackers.Count; ai++)
                    {
                        var attacker = gm.pendingAttackers[ai];
                        if (attacker.lane == laneIdx && attacker.blocker == null)
                        {
                            // The attacker's position in pendingAttackers is copied so each entry
                            // refers to its own attacker.
                            int capturedAi = ai;
                            actions.Add(($"{attacker.armyName} blocken", () =>
                            {
                                modal.Close();
                                gm.ExecuteAction("declare_blocker", new Dictionary<string, object>
                                {
                                    { "lane", laneIdx }, { "blocker_index", armyIdx }, { "attacker_index", capturedAi }
                                }, () => gm.DeclareBlocker(playerNum, laneIdx, armyIdx, capturedAi));
                            }));
                        }
                    }
                }
            }

            // Jump: during upkeep only for Jump keyword, move to adjacent lane
            if (gm.phase == GamePhase.Upkeep && playerNum == gm.currentPlayer
                && army.HasKeyword("Jump"))
            {
                // Can jump to lane left or right (adjacent)
                PlayerState player = gm.GetPlayer(playerNum);
                // A Jump can only go to an adjacent lane with fewer than 4 armies: lane index 0
                // can only go right, index 2 only left, and index 1 either way, shown as lanes 1
                // and 3.
                if (laneIdx > 0 && player.lanes[laneIdx - 1].Count < 4)
                {
                    int targetLane = laneIdx - 1;
                    actions.Add(($"Jump to Lane {targetLane + 1}", () =>
                    {
                        modal.Close();
                        gm.ExecuteAction("jump", new Dictionary<string, object>
                        {
                            { "lane", laneIdx }, { "army_index", armyIdx }, { "target_lane", targetLane }
                        }, () =>
                        {
                            // Errors from JumpArmy are logged and otherwise ignored.
                            string err = gm.JumpArmy(playerNum, laneIdx, armyIdx, targetLane);
                            if (err != null) Debug.LogWarning(err);
                        });
                    }));
                }
                if (laneIdx < 2 && player.lanes[laneIdx + 1].Count < 4)
                {
                    int targetLane = laneIdx + 1;
                    actions.Add(($"Jump to Lane {targetLane + 1}", () =>
                    {
                        modal.Close();
                        gm.ExecuteAction("jump", new Dictionary<string, object>
                        {
                            { "lane", laneIdx }, { "army_index", armyIdx }, { "target_lane", targetLane }
                        }, () =>
                        {
                            string err = gm.JumpArmy(playerNum, laneIdx, armyIdx, targetLane);
                            if (err != null) Debug.LogWarning(err);
                        });
                    }));
                }
            }

            // With nothing to offer, the title also shows an exhausted marker when the army is
            // exhausted, so the player can see why.
            if (actions.Count == 0)
            {
                string exhausted = army.isExhausted ? " (Erschoepft)" : "";
                actions.Add(("OK", () => modal.Close()));
                modal.Show($"{army.data.name} [{army.data.attack}/{remHp}]{exhausted}", actions);
                return;
            }

            modal.Show($"{army.data.name} [{army.data.attack}/{remHp}]", actions);
        }

        // ==================== RESOURCE SELECTION ====================

        void CreateResourceSelectionPanel(Transform parent)
        {
            // A 60-unit row in the background's vertical layout; it stays inactive, and so takes
            // no space, until ShowResourceSelection activates it.
            resourceSelectionPanel = CardRenderer.CreatePanel(parent, "ResourceSelectionPanel", new Vector2(0, 60));
            resourceSelectionPanel.GetComponent<Image>().color = new Color(0.1f, 0.15f, 0.1f, 1f);
            CardRenderer.AddOutline(resourceSelectionPanel, ColorUtil.GoldAccent, 2f);
            CardRenderer.AddLayoutElement(resourceSelectionPanel, -1, 60);

            // Left to right: the 200-wide cost panel, the flexible scrollable resource buttons,
            // then Play and Cancel.
            var panelLayout = resourceSelectionPanel.AddComponent<HorizontalLayoutGroup>();
            panelLayout.childForceExpandWidth = false;
            panelLayout.childForceExpandHeight = true;
            panelLayout.spacing = 8;
            panelLayout.padding = new RectOffset(10, 10, 4, 4);
            panelLayout.childAlignment = TextAnchor.MiddleCenter;

            // Cost display (left side)
            GameObject costParent = CardRenderer.CreatePanel(resourceSelectionPanel.transform, "CostPanel", new Vector2(200, 0));
            costParent.GetComponent<Image>().color = new Color(0, 0, 0, 0.3f);
            CardRenderer.AddLayoutElement(costParent, 200, -1);
            var costLayout = costParent.AddComponent<VerticalLayoutGroup>();
            costLayout.childForceExpandWidth = true;
            costLayout.childForceExpandHeight = false;
            costLayout.padding = new RectOffset(6, 6, 2, 2);
            costLayout.spacing = 1;

            // Cost icons row
            GameObject costIconsObj = new GameObject("CostRow", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            costIconsObj.transform.SetParent(costParent.transform, false);
            var costIconsLayout = costIconsObj.GetComponent<HorizontalLayoutGroup>();
            costIconsLayout.childForceExpandWidth = false;
            costIconsLayout.childForceExpandHeight = false;
            costIconsLayout.spacing = 3;
            costIconsLayout.childAlignment = TextAnchor.MiddleLeft;
            CardRenderer.AddLayoutElement(costIconsObj, -1, 20);
            // Cost icons are rebuilt into this row on each RefreshResourceSelection, after a text
            // label.
            costIconContainer = costIconsObj.transform;

            // Mana display text
            GameObject manaText = CardRenderer.CreateText(costParent.transform, "ManaText", "Mana: --", 10, ColorUtil.GoldAccent, TextAnchor.MiddleLeft);
            CardRenderer.AddLayoutElement(manaText, -1, 16);
            manaDisplayText = manaText.GetComponent<Text>();

            // Resource buttons (scrollable)
            GameObject scrollObj = new GameObject("ResButtonScroll", typeof(RectTransform), typeof(ScrollRect));
            scrollObj.transform.SetParent(resourceSelectionPanel.transform, false);
            // The scroll area takes all width the fixed cost panel and the two buttons leave over.
            CardRenderer.AddLayoutElement(scrollObj, -1, -1).flexibleWidth = 1;
            var scroll = scrollObj.GetComponent<ScrollRect>();
            scroll.horizontal = true; scroll.vertical = false;

            GameObject viewport = CardRenderer.CreatePanel(scrollObj.transform, "Viewport", Vector2.zero);
            var vpRect = viewport.GetComponent<RectTransform>();
            vpRect.anchorMin = Vector2.zero; vpRect.anchorMax = Vector2.one;
            vpRect.offsetMin = Vector2.zero; vpRect.offsetMax = Vector2.zero;
            viewport.GetComponent<Image>().color = Color.clear;
            // As in the hands, a transparent raycast target lets drags over empty space reach the
            // ScrollRect.
            viewport.GetComponent<Image>().raycastTarget = true;
            viewport.AddComponent<RectMask2D>();

            GameObject resContent = new GameObject("ResourceButtons", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter));
            resContent.transform.SetParent(viewport.transform, false);
            var resContentRect = resContent.GetComponent<RectTransform>();
            // The button strip is anchored to the left edge and widened by its ContentSizeFitter,
            // so many resources scroll sideways.
            resContentRect.anchorMin = new Vector2(0, 0); resContentRect.anchorMax = new Vector2(0, 1);
            resContentRect.pivot = new Vector2(0, 0.5f);
            resContentRect.offsetMin = Vector2.zero; resContentRect.offsetMax = Vector2.zero;
            var resLayout = resContent.GetComponent<HorizontalLayoutGroup>();
            resLayout.childForceExpandWidth = false; resLayout.childForceExpandHeight = false;
            resLayout.spacing = 4; resLayout.childAlignment = TextAnchor.MiddleLeft;
            resContent.GetComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

            scroll.viewport = vpRect;
            scroll.content = resContentRect;
            resourceButtonContainer = resContent.transform;

            // Confirm button (right side)
            btnConfirmPlay = CreateCompactButton(resourceSelectionPanel.transform, "Play",
                ColorUtil.AccentGreen, OnConfirmPlay);

            // Cancel button (right side)
            btnCancelPlay = CreateCompactButton(resourceSelectionPanel.transform, "Cancel",
                ColorUtil.AccentRed, OnCancelPlay);

            // Starts hidden; only ShowResourceSelection activates it, and confirm or cancel hides
            // it again.
            resourceSelectionPanel.SetActive(false);
        }

        void TryPlayCard(CardData card, int handIndex, int playerNum, int lane, Action playAction)
        {
            // The same three tiers as TryActivateKeep. The lane is only stored in the pending
            // state; the play action already carries its own arguments.
            PlayerState player = gm.GetPlayer(playerNum);

            // Check if we can pay from existing pool
            if (player.CanPayCost(card.manaCost, card.colorlessCost))
            {
                // When the pool already covers the cost, the action runs synchronously and no
                // panel opens.
                playAction();
            }
            else if (player.CanPotentiallyPay(card.manaCost, card.colorlessCost))
            {
                // Need to tap additional resources - show selection panel
                ShowResourceSelection(card, handIndex, playerNum, lane, playAction);
            }
            else
            {
                Debug.LogWarning("Not enough resources available.");
            }
        }

        void ShowResourceSelection(CardData card, int handIndex, int playerNum, int lane, Action playAction)
        {
            // Opening a session overwrites any earlier pending state and clears the session set,
            // so only taps made from now on count as undoable.
            pendingCard = card;
            pendingHandIndex = handIndex;
            pendingPlayerNum = playerNum;
            pendingLane = lane;
            pendingPlayAction = playAction;
            sessionTappedResources.Clear();

            resourceSelectionPanel.SetActive(true);
            RefreshResourceSelection();
        }

        void RefreshResourceSelection()
        {
            // Called from RefreshBoard while the panel is active; with no pending card there is
            // nothing to draw.
            if (pendingCard == null) return;

            PlayerState player = gm.GetPlayer(pendingPlayerNum);

            // Update cost display
            ClearChildren(costIconContainer);
            var costLabel = CardRenderer.CreateText(costIconContainer, "Label", "Kosten:", 10, ColorUtil.TextLight, TextAnchor.MiddleLeft);
            CardRenderer.AddLayoutElement(costLabel, -1, 18);
            // Shows the pending card's coloured and colorless cost as 18-unit icons.
            CardRenderer.CreateCostIcons(pendingCard.manaCost, costIconContainer, 18, pendingCard.colorlessCost);

            // Show current mana pool state
            List<string> manaStrs = new List<string>();
            foreach (var kv in player.manaPool)
            {
                if (kv.Value > 0)
                    manaStrs.Add($"{kv.Value}{ColorUtil.ColorNames[kv.Key][0]}");
            }
            manaDisplayText.text = manaStrs.Count > 0 ? $"Mana: {string.Join(" ", manaStrs)}" : "Mana: --";

            // Rebuild resource buttons
            ClearChildren(resourceButtonContainer);
            // Buttons are rebuilt with one per resource slot, whose index equals the resource's
            // index in player.resources.
            for (int i = 0; i < player.resources.Count; i++)
            {
                ResourceSlot res = player.resources[i];
                Color resColor = ColorUtil.CardColors[res.color];
                int capturedIdx = i;

                GameObject btnGO = CardRenderer.CreatePanel(resourceButtonContainer, $"Res_{i}", new Vector2(40, 40));
                CardRenderer.AddLayoutElement(btnGO, preferredWidth: 40, preferredHeight: 40);

                // Resources tapped before this session are dimmed to 30% brightness and 40%
                // opacity and get no Button, so they cannot be untapped here.
                if (res.tapped && !sessionTappedResources.Contains(i))
                {
                    // Already tapped before session
                    btnGO.GetComponent<Image>().color = new Color(resColor.r * 0.3f, resColor.g * 0.3f, resColor.b * 0.3f, 0.4f);
                    GameObject label = CardRenderer.CreateText(btnGO.transform, "Label", ColorUtil.ColorNames[res.color][0].ToString(), 12,
                        new Color(1, 1, 1, 0.3f), TextAnchor.MiddleCenter, FontStyle.Bold);
                    StretchToParent(label);
                }
                else if (res.tapped && sessionTappedResources.Contains(i))
                {
                    // Tapped in this session - can be undone
                    btnGO.GetComponent<Image>().color = resColor;
                    // Resources tapped in this session keep full colour, get a gold outline and a
                    // larger letter, and clicking them undoes the tap.
                    CardRenderer.AddOutline(btnGO, ColorUtil.GoldAccent, 2f);
                    GameObject label = CardRenderer.CreateText(btnGO.transform, "Label", ColorUtil.ColorNames[res.color][0].ToString(), 14,
                        ColorUtil.GetFgColor(res.color), TextAnchor.MiddleCenter, FontStyle.Bold);
                    StretchToParent(label);
                    var btn = btnGO.AddComponent<Button>();
                    btn.onClick.AddListener(() => OnResourceClicked(capturedIdx));
                }
                else
                {
                    // Available to tap
                    btnGO.GetComponent<Image>().color = resColor;
                    GameObject label = CardRenderer.CreateText(btnGO.transform, "Label", ColorUtil.ColorNames[res.color][0].ToString(), 12,
                        ColorUtil.GetFgColor(res.color), TextAnchor.MiddleCenter, FontStyle.Bold);
                    StretchToParent(label);
                    var btn = btnGO.AddComponent<Button>();
                    btn.onClick.AddListener(() => OnResourceClicked(capturedIdx));
                }
            }

            // Check if we can pay
            bool canPay = player.CanPayCost(pendingCard.manaCost, pendingCard.colorlessCost);
            // Play is enabled only once the pool covers the cost after the taps so far; otherwise
            // it is disabled and its colour faded to 30% opacity.
            btnConfirmPlay.interactable = canPay;
            btnConfirmPlay.GetComponent<Image>().color = canPay ? ColorUtil.AccentGreen : new Color(ColorUtil.AccentGreen.r, ColorUtil.AccentGreen.g, ColorUtil.AccentGreen.b, 0.3f);
        }

        void OnResourceClicked(int resourceIndex)
        {
            PlayerState player = gm.GetPlayer(pendingPlayerNum);
            // The slot is read afresh from the pending player on every click.
            ResourceSlot res = player.resources[resourceIndex];

            // A click toggles: a session tap is undone, an untapped resource is tapped, and a
            // resource tapped before the session is left alone.
            if (res.tapped && sessionTappedResources.Contains(resourceIndex))
            {
                // Undo this selection
                gm.UntapSingleResource(pendingPlayerNum, resourceIndex);
                sessionTappedResources.Remove(resourceIndex);
            }
            else if (!res.tapped)
            {
                // Tap this resource
                gm.TapSingleResource(pendingPlayerNum, resourceIndex);
                sessionTappedResources.Add(resourceIndex);
            }

            // Tapping changes the mana pool, so the panel, the bottom-bar mana icons and the
            // resource badges are all redrawn together.
            RefreshResourceSelection();
            RefreshMana();
            RefreshResources();
        }

        void OnConfirmPlay()
        {
            PlayerState player = gm.GetPlayer(pendingPlayerNum);
            // The cost is checked again on confirm; if it no longer fits, the panel stays open and
            // nothing runs.
            if (!player.CanPayCost(pendingCard.manaCost, pendingCard.colorlessCost)) return;

            resourceSelectionPanel.SetActive(false);
            // The panel is hidden before the action runs. Session taps are not undone here, unlike
            // on cancel.
            pendingPlayAction?.Invoke();

            // Clear pending state
            pendingCard = null;
            pendingPlayAction = null;
            sessionTappedResources.Clear();
        }

        void OnCancelPlay()
        {
            // Undo all session taps
            foreach (int idx in sessionTappedResources)
            {
                // Every resource tapped in this session is untapped again, which returns the pool
                // to its state before the panel opened; resources tapped earlier stay tapped.
                gm.UntapSingleResource(pendingPlayerNum, idx);
            }

            resourceSelectionPanel.SetActive(false);
            pendingCard = null;
            pendingPlayAction = null;
            sessionTappedResources.Clear();
        }

        Button CreateFixedRightButton(Transform parent, string label, Color bgColor, Action onClick)
        {
            // Used only for the advance button; it is sized like a compact button but placed by
            // its RectTransform.
            GameObject btn = CardRenderer.CreatePanel(parent, $"Btn_{label}", new Vector2(90, 26));
            btn.GetComponent<Image>().color = bgColor;
            // Pinned to the right edge outside the layout; the bar's right padding reserves its space
            CardRenderer.AddLayoutElement(btn, preferredWidth: 90, preferredHeight: 26).ignoreLayout = true;
            var rect = btn.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(1, 0.5f);
            rect.anchorMax = new Vector2(1, 0.5f);
            // Anchored and pivoted at the right-middle edge of the bar and moved 8 units left, so
            // it stays flush right whatever the bar's width.
            rect.pivot = new Vector2(1, 0.5f);
            rect.anchoredPosition = new Vector2(-8, 0);
            GameObject txt = CardRenderer.CreateText(btn.transform, "Label", label, 11,
                Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            StretchToParent(txt);
            // The label does not take raycasts, so clicks on the text still reach the button's
            // Image and trigger the Button.
            txt.GetComponent<Text>().raycastTarget = false;
            var b = btn.AddComponent<Button>();
            // The callback is wrapped with ?.Invoke, so passing null gives a button that does
            // nothing when clicked.
            b.onClick.AddListener(() => onClick?.Invoke());
            return b;
        }

        Button CreateCompactButton(Transform parent, string label, Color bgColor, Action onClick)
        {
            GameObject btn = CardRenderer.CreatePanel(parent, $"Btn_{label}", new Vector2(90, 26));
            btn.GetComponent<Image>().color = bgColor;
            // Unlike the fixed button, this one stays in the parent's layout flow at 90x26.
            CardRenderer.AddLayoutElement(btn, preferredWidth: 90, preferredHeight: 26);
            GameObject txt = CardRenderer.CreateText(btn.transform, "Label", label, 11,
                Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            StretchToParent(txt);
            txt.GetComponent<Text>().raycastTarget = false;
            var b = btn.AddComponent<Button>();
            b.onClick.AddListener(() => onClick?.Invoke());
            return b;
        }

        // ==================== UTILS ====================

        void StretchToParent(GameObject go)
        {
            // Zero offsets with full anchors make the element cover its parent exactly; badges,
            // labels and texts in this file use it to fill their panels.
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
        }

        void ClearChildren(Transform parent)
        {
            // A null parent is ignored, which covers containers whose creation or lookup failed.
            if (parent == null) return;
            // Iterating from the last child down keeps the remaining indices valid as each child
            // is destroyed immediately.
            for (int i = parent.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(parent.GetChild(i).gameObject);
        }

        /// <summary>
        /// Captures current UI positions for animation system
        /// </summary>
        void CapturePositionsForAnimation()
        {
            // Without a PositionTracker the snapshot is skipped and the refresh still completes.
            var positionTracker = PositionTracker.Instance;
            if (positionTracker == null) return;

            // RefreshBoard calls this right after Canvas.ForceUpdateCanvases, so the recorded
            // positions reflect the containers as just rebuilt, not the previous layout.
            positionTracker.CaptureSnapshot(
                p1HandContent, p2HandContent,
                p1ArmyContainers, p2ArmyContainers,
                p1KeepSlots, p2KeepSlots,
                p1DeckPile, p2DeckPile,
                p1GraveyardPile, p2GraveyardPile,
                manaContainer, resourceContainer
            );
        }
    }
}
