/*
 * Builds a full-screen selection screen at runtime where two players each pick Random or one of
 * the decks from DeckStorage.LoadAll, then hands the chosen decks to GameManager. Start loads the
 * decks and either starts a game at once when there are none or builds the UI. Each option's
 * button writes its player's selection field and calls UpdateHighlights, which recolors both
 * lists. Highlighting maps list position to selection index, so each option list must hold Random
 * first and then the saved decks in storage order. Start and Back both end in Close, which removes
 * the canvas and this component.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MelraVex.UI
{
    /// <summary>
    /// Deck selection UI for test mode. Lets each player pick a saved deck or use Random.
    /// </summary>
    public class DeckSelectionUI : MonoBehaviour
    {
        /// <summary>
        /// Root canvas of the generated UI; it stays null when Start skips BuildUI, and Close
        /// relies on that.
        /// </summary>
        private Canvas canvas;
        /// <summary>
        /// Loaded once in Start; option indices and the stored selections index into this list, so
        /// it must not be reordered while the UI is open.
        /// </summary>
        private List<DeckData> savedDecks;

        // -1 = Random, 0..N = saved deck index
        private int p1Selection = -1;
        private int p2Selection = -1;

        // Track option GameObjects for highlight updates
        private List<GameObject> p1Options = new List<GameObject>();
        /// <summary>
        /// BuildPlayerSection fills both lists in display order: Random at position 0, then saved
        /// deck d at position d + 1.
        /// </summary>
        private List<GameObject> p2Options = new List<GameObject>();

        void Start()
        {
            savedDecks = DeckStorage.LoadAll();
            // With no saved decks only Random is possible for both players, so the game starts
            // immediately and the menu is never built.
            if (savedDecks.Count == 0)
            {
                // No saved decks — skip to random and start
                GameManager.Instance.StartGame(true);
                // Here Close runs before canvas is assigned, so it only removes this component.
                Close();
                return;
            }
            BuildUI();
        }

        private void BuildUI()
        {
            GameObject canvasGO = new GameObject("DeckSelectionCanvas");
            canvas = canvasGO.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The pause menu canvas uses sorting order 200, so it draws on top of this one.
            canvas.sortingOrder = 12;

            CanvasScaler scaler = canvasGO.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            canvasGO.AddComponent<GraphicRaycaster>();

            // Fullscreen dark background
            GameObject bg = CardRenderer.CreatePanel(canvas.transform, "Background", Vector2.zero);
            RectTransform bgRt = bg.GetComponent<RectTransform>();
            bgRt.anchorMin = Vector2.zero;
            bgRt.anchorMax = Vector2.one;
            bgRt.offsetMin = Vector2.zero;
            bgRt.offsetMax = Vector2.zero;
            bg.GetComponent<Image>().color = ColorUtil.BgDark;

            // Center container: 200 fixed + 40 per option row (Random and saved decks per player), capped
            int centerHeight = 200 + (savedDecks.Count + 1) * 40 * 2;
            // With 3 saved decks the height is 200 + 4 * 40 * 2 = 520, and with 5 decks it is 680.
            // From six decks on, the sum passes 700 (6 decks give 760) and the cap applies.
            if (centerHeight > 700) centerHeight = 700;

            GameObject center = CardRenderer.CreatePanel(bg.transform, "Center", new Vector2(460, centerHeight));
            center.GetComponent<Image>().color = ColorUtil.BgPanel;
            CardRenderer.AddOutline(center, ColorUtil.BgBorder, 2f);
            RectTransform centerRt = center.GetComponent<RectTransform>();
            centerRt.anchorMin = new Vector2(0.5f, 0.5f);
            centerRt.anchorMax = new Vector2(0.5f, 0.5f);
            centerRt.pivot = new Vector2(0.5f, 0.5f);
            centerRt.anchoredPosition = Vector2.zero;

            // Children stack top to bottom in the order they are parented: title, player 1
            // section, spacer, player 2 section, spacer, then the button row.
            VerticalLayoutGroup centerLayout = center.AddComponent<VerticalLayoutGroup>();
            centerLayout.childForceExpandWidth = true;
            centerLayout.childForceExpandHeight = false;
            centerLayout.spacing = 8;
            centerLayout.padding = new RectOffset(30, 30, 24, 24);
            centerLayout.childAlignment = TextAnchor.UpperCenter;

            // Title
            CardRenderer.AddLayoutElement(CardRenderer.CreateText(center.transform, "Title",
                "Testmodus - Deck waehlen", 22, ColorUtil.GoldAccent, TextAnchor.MiddleCenter, FontStyle.Bold), -1, 36);

            // Player 1 section
            BuildPlayerSection(center.transform, "Player 1", 1);

            // Spacer
            GameObject spacer = new GameObject("Spacer", typeof(RectTransform));
            spacer.transform.SetParent(center.transform, false);
            CardRenderer.AddLayoutElement(spacer, -1, 8);

            // Player 2 section
            BuildPlayerSection(center.transform, "Player 2", 2);

            // Spacer
            GameObject spacer2 = new GameObject("Spacer2", typeof(RectTransform));
            spacer2.transform.SetParent(center.transform, false);
            CardRenderer.AddLayoutElement(spacer2, -1, 12);

            // Button row
            GameObject buttonRow = CardRenderer.CreatePanel(center.transform, "Buttons", new Vector2(0, 44));
            // Transparent, so only the two buttons inside the row are visible.
            buttonRow.GetComponent<Image>().color = Color.clear;
            CardRenderer.AddLayoutElement(buttonRow, -1, 44);
            HorizontalLayoutGroup btnLayout = buttonRow.AddComponent<HorizontalLayoutGroup>();
            btnLayout.childForceExpandWidth = true;
            btnLayout.childForceExpandHeight = true;
            btnLayout.spacing = 12;

            // Start button
            GameObject startBtn = CardRenderer.CreatePanel(buttonRow.transform, "StartBtn", new Vector2(0, 44));
            startBtn.GetComponent<Image>().color = ColorUtil.AccentGreen;
            GameObject startLbl = CardRenderer.CreateText(startBtn.transform, "Label", "Spiel starten",
                16, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            RectTransform startLblRt = startLbl.GetComponent<RectTransform>();
            startLblRt.anchorMin = Vector2.zero;
            startLblRt.anchorMax = Vector2.one;
            startLblRt.offsetMin = Vector2.zero;
            startLblRt.offsetMax = Vector2.zero;
            // The label does not take raycasts, so clicks on the text reach the Button on the
            // panel behind it.
            startLbl.GetComponent<Text>().raycastTarget = false;
            startBtn.AddComponent<Button>().onClick.AddListener(OnStart);

            // Back button
            GameObject backBtn = CardRenderer.CreatePanel(buttonRow.transform, "BackBtn", new Vector2(0, 44));
            backBtn.GetComponent<Image>().color = new Color(0.3f, 0.3f, 0.3f);
            GameObject backLbl = CardRenderer.CreateText(backBtn.transform, "Label", "Back",
                16, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            RectTransform backLblRt = backLbl.GetComponent<RectTransform>();
            backLblRt.anchorMin = Vector2.zero;
            backLblRt.anchorMax = Vector2.one;
            backLblRt.offsetMin = Vector2.zero;
            backLblRt.offsetMax = Vector2.zero;
            backLbl.GetComponent<Text>().raycastTarget = false;
            backBtn.AddComponent<Button>().onClick.AddListener(OnBack);

            // Both selections start at -1, so this first call marks Random as chosen for both
            // players.
            UpdateHighlights();
        }

        /// <summary>
        /// Adds the header and option rows directly to parent rather than to a sub-container, so
        /// each row joins the center panel's vertical layout.
        /// </summary>
        private void BuildPlayerSection(Transform parent, string label, int playerNum)
        {
            // Player header
            GameObject header = CardRenderer.CreateText(parent, $"P{playerNum}Header",
                label, 16, ColorUtil.TextLight, TextAnchor.MiddleLeft, FontStyle.Bold);
            CardRenderer.AddLayoutElement(header, -1, 26);

            // Any playerNum other than 1 fills the player 2 list, which matches the click handler
            // in CreateOption.
            List<GameObject> options = playerNum == 1 ? p1Options : p2Options;

            // Random option
            GameObject randomOpt = CreateOption(parent, "Random", playerNum, -1);
            options.Add(randomOpt);

            // Saved deck options
            for (int d = 0; d < savedDecks.Count; d++)
            {
                GameObject deckOpt = CreateOption(parent, savedDecks[d].name, playerNum, d);
                options.Add(deckOpt);
            }
        }

        private GameObject CreateOption(Transform parent, string label, int playerNum, int deckIndex)
        {
            // The object name encodes player and deck index, for example Opt_P2_-1 for player 2's
            // Random row. The shown code reaches options through the lists, not by name.
            GameObject option = CardRenderer.CreatePanel(parent, $"Opt_P{playerNum}_{deckIndex}", new Vector2(0, 32));
            // Same color as the unhighlighted state in UpdatePlayerHighlights.
            option.GetComponent<Image>().color = new Color(0.15f, 0.12f, 0.09f);
            CardRenderer.AddLayoutElement(option, -1, 32);

            HorizontalLayoutGroup hlg = option.AddComponent<HorizontalLayoutGroup>();
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = true;
            hlg.spacing = 8;
            hlg.padding = new RectOffset(12, 12, 2, 2);
            hlg.childAlignment = TextAnchor.MiddleLeft;

            // Radio indicator
            GameObject radio = CardRenderer.CreateText(option.transform, "Radio", "( )",
                14, ColorUtil.TextGray, TextAnchor.MiddleLeft, FontStyle.Normal);
            // UpdatePlayerHighlights looks up the child name Radio with transform.Find, so
            // renaming it stops the indicator from updating.
            CardRenderer.AddLayoutElement(radio, 28, -1);

            // Label
            GameObject lbl = CardRenderer.CreateText(option.transform, "Label", label,
                14, ColorUtil.TextLight, TextAnchor.MiddleLeft, FontStyle.Normal);
            LayoutElement lblLe = CardRenderer.AddLayoutElement(lbl, -1, -1);
            // Flexible width lets the label take the row width left over after the fixed 28-wide
            // radio column.
            lblLe.flexibleWidth = 1;

            // Clickable button
            Button btn = option.AddComponent<Button>();
            // The lambda captures this call's playerNum and deckIndex, so each row sets its own
            // value. Clicking player 1's row for deck 2 sets p1Selection to 2.
            btn.onClick.AddListener(() =>
            {
                // Any playerNum other than 1 updates Player 2.
                if (playerNum == 1) p1Selection = deckIndex;
                else p2Selection = deckIndex;
                UpdateHighlights();
            });

            return option;
        }

        private void UpdateHighlights()
        {
            UpdatePlayerHighlights(p1Options, p1Selection);
            UpdatePlayerHighlights(p2Options, p2Selection);
        }

        private void UpdatePlayerHighlights(List<GameObject> options, int selection)
        {
            for (int i = 0; i < options.Count; i++)
            {
                // For example, with p1Selection at 2 the row at index 3, the third saved deck, is
                // highlighted and every other row reverts.
                GameObject opt = options[i];
                // Option i maps to selection = i - 1 (option 0 = Random = -1)
                bool highlighted = (i - 1) == selection;

                opt.GetComponent<Image>().color = highlighted
                    ? new Color(0.25f, 0.2f, 0.1f)
                    : new Color(0.15f, 0.12f, 0.09f);

                // Update radio text
                Text radio = opt.transform.Find("Radio")?.GetComponent<Text>();
                // Find searches only direct children, so this depends on CreateOption parenting
                // Radio straight under the option.
                if (radio != null)
                {
                    radio.text = highlighted ? "(*)" : "( )";
                    radio.color = highlighted ? ColorUtil.GoldAccent : ColorUtil.TextGray;
                }

                // Outline for highlighted
                Outline existing = opt.GetComponent<Outline>();
                // An Outline is added when a row becomes highlighted and destroyed when it stops
                // being highlighted. Destroy takes effect at the end of the frame, so a repeated
                // call in the same frame still finds the old Outline and recolors it.
                if (highlighted)
                {
                    if (existing == null)
                        CardRenderer.AddOutline(opt, ColorUtil.GoldAccent, 2f);
                    else
                        existing.effectColor = ColorUtil.GoldAccent;
                }
                else if (existing != null)
                {
                    Destroy(existing);
                }
            }
        }

        /// <summary>
        /// Turns the stored indices into decks, passing null for Random (-1) or for any index
        /// outside the loaded list.
        /// </summary>
        private void OnStart()
        {
            DeckData p1Deck = (p1Selection >= 0 && p1Selection < savedDecks.Count) ? savedDecks[p1Selection] : null;
            DeckData p2Deck = (p2Selection >= 0 && p2Selection < savedDecks.Count) ? savedDecks[p2Selection] : null;

            // Passes the same true flag that Start uses when no decks exist, now with the two
            // chosen decks.
            GameManager.Instance.StartGame(true, p1Deck, p2Deck);
            Close();
        }

        private void OnBack()
        {
            GameManager.Instance.ShowMainMenu();
            Close();
        }

        /// <summary>
        /// Destroys the generated canvas, which is a separate root object, then only this
        /// component; the GameObject it sits on remains.
        /// </summary>
        private void Close()
        {
            // canvas is null when Close runs from Start before BuildUI.
            if (canvas != null)
                Destroy(canvas.gameObject);
            Destroy(this);
        }
    }
}
