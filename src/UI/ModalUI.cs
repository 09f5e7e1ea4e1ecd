/*
 * Builds one reusable modal dialog under a given canvas and refills it for each use. The dialog is
 * a dimmed full-screen overlay holding a centred panel with a title, an optional card preview, and
 * a scrolling column of rows and buttons. Initialize must run once before any Show method, because
 * it creates every object the others write into and leaves the overlay inactive. Each Show variant
 * sets the title, empties the button column, shows or hides the preview, adds its rows and a final
 * dismiss button, then activates the overlay. The resurrect flow chains two dialogs: a graveyard
 * row's button closes the modal and reopens it as a lane picker whose choice is sent to the
 * GameManager.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MelraVex.UI
{
    /// <summary>
    /// Modal UI for card menus and action choices.
    /// Shows a centered dialog with a title, card preview, and action buttons.
    /// </summary>
    public class ModalUI : MonoBehaviour
    {
        /// <summary>
        /// Root of the whole dialog. Its active state is what IsOpen reports and what Close
        /// toggles, so hiding it hides everything below.
        /// </summary>
        private GameObject overlay;
        private GameObject content;
        private Text titleText;
        private Transform cardPreviewSlot;
        private Transform buttonContainer;
        /// <summary>
        /// False before Initialize has run, because overlay is still null then.
        /// </summary>
        public bool IsOpen => overlay != null && overlay.activeSelf;

        /// <summary>
        /// Initialize the modal UI within a canvas.
        /// </summary>
        public void Initialize(Transform canvasTransform)
        {
            // Overlay (full screen dim)
            overlay = CardRenderer.CreatePanel(canvasTransform, "Modal_Overlay", Vector2.zero);
            RectTransform overlayRect = overlay.GetComponent<RectTransform>();
            // Anchors from corner to corner with zero offsets stretch the overlay over the whole
            // canvas, whatever size CreatePanel gave it.
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;
            Image overlayImage = overlay.GetComponent<Image>();
            overlayImage.color = ColorUtil.OverlayBg;

            // Click outside to close
            Button overlayBtn = overlay.AddComponent<Button>();
            // Clicks that land on the overlay itself dismiss the dialog without running any
            // action.
            overlayBtn.onClick.AddListener(() => Close());

            // Content panel (centered)
            content = CardRenderer.CreatePanel(overlay.transform, "Modal_Content", new Vector2(460, 420));
            RectTransform contentRect = content.GetComponent<RectTransform>();
            // Centre anchors and pivot with a zero anchored position keep the 460 by 420 panel in
            // the middle of the screen at its fixed size.
            contentRect.anchorMin = new Vector2(0.5f, 0.5f);
            contentRect.anchorMax = new Vector2(0.5f, 0.5f);
            contentRect.pivot = new Vector2(0.5f, 0.5f);
            contentRect.anchoredPosition = Vector2.zero;
            Image contentImage = content.GetComponent<Image>();
            contentImage.color = ColorUtil.BgPanel;
            CardRenderer.AddOutline(content, ColorUtil.BgBorder, 2f);

            // Content layout
            VerticalLayoutGroup contentLayout = content.AddComponent<VerticalLayoutGroup>();
            contentLayout.childForceExpandWidth = true;
            // Children stretch across the panel's width but keep their own heights, so the title
            // row stays 24 high and the body row takes the rest through its flexible height.
            contentLayout.childForceExpandHeight = false;
            contentLayout.spacing = 6;
            contentLayout.padding = new RectOffset(12, 12, 12, 12);

            // Title
            GameObject titleObj = CardRenderer.CreateText(content.transform, "Title", "Choose Action", 16, ColorUtil.TextLight, TextAnchor.MiddleLeft, FontStyle.Bold);
            CardRenderer.AddLayoutElement(titleObj, -1, 24);
            // Kept so every Show method can replace the text on this one reused label.
            titleText = titleObj.GetComponent<Text>();

            // Body: card preview (left) + actions (right)
            GameObject bodyRow = new GameObject("BodyRow", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            bodyRow.transform.SetParent(content.transform, false);
            HorizontalLayoutGroup bodyLayout = bodyRow.GetComponent<HorizontalLayoutGroup>();
            bodyLayout.childForceExpandWidth = false;
            bodyLayout.childForceExpandHeight = true;
            bodyLayout.spacing = 10;
            bodyLayout.padding = new RectOffset(0, 0, 0, 0);
            LayoutElement bodyLayoutElem = CardRenderer.AddLayoutElement(bodyRow, -1, -1);
            // flexibleHeight 1 lets the body row absorb whatever height the title and padding
            // leave inside the panel.
            bodyLayoutElem.flexibleHeight = 1;

            // Card preview slot on the left
            GameObject cardPreviewSlotObj = CardRenderer.CreatePanel(bodyRow.transform, "CardPreview", new Vector2(145, 0));
            Image cpImage = cardPreviewSlotObj.GetComponent<Image>();
            cpImage.color = Color.clear;
            CardRenderer.AddLayoutElement(cardPreviewSlotObj, 145, -1);
            cardPreviewSlot = cardPreviewSlotObj.transform;
            // Hidden from the start so Show, ShowGraveyard and ShowLog give the button column the
            // full width; only ShowCardPreview turns it back on.
            cardPreviewSlotObj.SetActive(false);

            // Scrollable area for buttons
            GameObject scrollArea = new GameObject("ScrollArea", typeof(RectTransform), typeof(ScrollRect));
            scrollArea.transform.SetParent(bodyRow.transform, false);
            LayoutElement scrollLayout = CardRenderer.AddLayoutElement(scrollArea, -1, -1);
            // Flexible width and height make the scroll area fill the body row beside the preview
            // slot, or the whole row when the slot is hidden.
            scrollLayout.flexibleWidth = 1;
            scrollLayout.flexibleHeight = 1;

            // Viewport
            GameObject viewport = CardRenderer.CreatePanel(scrollArea.transform, "Viewport", Vector2.zero);
            RectTransform vpRect = viewport.GetComponent<RectTransform>();
            vpRect.anchorMin = Vector2.zero;
            vpRect.anchorMax = Vector2.one;
            vpRect.offsetMin = Vector2.zero;
            vpRect.offsetMax = Vector2.zero;
            Image vpImage = viewport.GetComponent<Image>();
            vpImage.color = Color.clear;
            // A clear Image that still takes raycasts lets drags over empty parts of the viewport
            // reach the ScrollRect.
            vpImage.raycastTarget = true;
            // RectMask2D clips rows scrolled outside the viewport.
            viewport.AddComponent<RectMask2D>();

            // Button container (scroll content)
            GameObject btnContainer = new GameObject("ButtonContainer", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            btnContainer.transform.SetParent(viewport.transform, false);
            RectTransform btnRect = btnContainer.GetComponent<RectTransform>();
            // Top anchors stretched across the width with a top pivot make the column grow
            // downward from the viewport's top edge.
            btnRect.anchorMin = new Vector2(0, 1);
            btnRect.anchorMax = new Vector2(1, 1);
            btnRect.pivot = new Vector2(0.5f, 1);
            btnRect.offsetMin = new Vector2(0, 0);
            btnRect.offsetMax = new Vector2(0, 0);
            VerticalLayoutGroup btnLayout = btnContainer.GetComponent<VerticalLayoutGroup>();
            btnLayout.childForceExpandWidth = true;
            btnLayout.childForceExpandHeight = false;
            btnLayout.spacing = 4;
            btnLayout.padding = new RectOffset(0, 0, 0, 0);
            ContentSizeFitter csFitter = btnContainer.GetComponent<ContentSizeFitter>();
            // The fitter sets the column height to the preferred height of its rows, so the
            // ScrollRect only scrolls once the rows outgrow the viewport.
            csFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // ScrollRect
            ScrollRect scrollRect = scrollArea.GetComponent<ScrollRect>();
            scrollRect.viewport = vpRect;
            scrollRect.content = btnRect;
            scrollRect.horizontal = false;
            // Vertical-only scrolling matches the single column of rows.
            scrollRect.vertical = true;

            buttonContainer = btnContainer.transform;

            // Everything is built hidden; the dialog appears only when a Show method activates the
            // overlay.
            overlay.SetActive(false);
        }

        /// <summary>
        /// Show modal with title and action buttons.
        /// Each action is a tuple of (label, callback).
        /// </summary>
        public void Show(string title, List<(string label, Action callback)> actions)
        {
            // Requires Initialize to have run, since titleText is only assigned there.
            titleText.text = title;
            ClearButtons();
            HideCardPreview();

            // An empty list still yields a usable dialog holding just the Cancel button. Callbacks
            // are passed through unchanged, so an action that should dismiss the modal has to call
            // Close itself.
            foreach (var (label, callback) in actions)
            {
                CreateButton(label, ColorUtil.AccentBlue, callback);
            }

            // Cancel button always present
            CreateButton("Cancel", ColorUtil.BgBorder, () => Close());

            overlay.SetActive(true);
        }

        /// <summary>
        /// Show modal with a card preview and action buttons.
        /// </summary>
        public void ShowWithCard(string title, CardData card, List<(string label, Action callback)> actions)
        {
            titleText.text = title;
            ClearButtons();
            // Unlike Show, this fills and shows the preview slot before adding the same accent
            // buttons and Cancel.
            ShowCardPreview(card);

            foreach (var (label, callback) in actions)
            {
                CreateButton(label, ColorUtil.AccentBlue, callback);
            }

            // Cancel button always present
            CreateButton("Cancel", ColorUtil.BgBorder, () => Close());

            overlay.SetActive(true);
        }

        /// <summary>
        /// Replaces any previous preview card with a fresh one built from the given data and makes
        /// the slot visible.
        /// </summary>
        private void ShowCardPreview(CardData card)
        {
            // Clear any existing preview
            for (int i = cardPreviewSlot.childCount - 1; i >= 0; i--)
                DestroyImmediate(cardPreviewSlot.GetChild(i).gameObject);
            // Create a fresh card
            CardRenderer.CreateHandCard(card, cardPreviewSlot);
            // The slot is re-shown here because Show and the list views leave it inactive.
            cardPreviewSlot.gameObject.SetActive(true);
        }

        private void HideCardPreview()
        {
            // Guarded so it can run even if the slot was never created. Children are destroyed
            // back to front so removal does not shift the indices still to visit.
            if (cardPreviewSlot != null)
            {
                for (int i = cardPreviewSlot.childCount - 1; i >= 0; i--)
                    DestroyImmediate(cardPreviewSlot.GetChild(i).gameObject);
                cardPreviewSlot.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Show graveyard contents as informational list + close button.
        /// </summary>
        public void ShowGraveyard(int playerNum, List<GraveyardEntry> graveyard, GameManager gm = null, Action onResurrect = null)
        {
            // Example: player 2 with five entries gives the title Graveyard Player 2 (5 cards).
            titleText.text = $"Graveyard Player {playerNum} ({graveyard.Count} cards)";
            ClearButtons();
            HideCardPreview();

            for (int i = 0; i < graveyard.Count; i++)
            {
                var entry = graveyard[i];
                var card = entry.card;
                // Looks up the entry colour from the card's primary colour; the dot below uses it.
                Color c = ColorUtil.CardColors[card.primaryColor];
                // Only armies show attack and defense. An army with attack 3 and defense 2 reads
                // Name [3/2] - type, other cards read Name - type, and a used resurrect appends [R
                // used].
                string stats = card.cardType == CardType.Army ? $" [{card.attack}/{card.defense}]" : "";
                string typeName = ColorUtil.TypeNames[card.cardType];

                string resStatus = entry.resurrectUsed ? " [R used]" : "";
                // Graveyard rows are plain panels without a Button, so they sit in the same
                // scrolling column as buttons but only display information.
                GameObject entryRow = CardRenderer.CreatePanel(buttonContainer, $"GY_{card.name}", new Vector2(0, 36));
                var erImage = entryRow.GetComponent<Image>();
                erImage.color = new Color(0.08f, 0.10f, 0.12f);
                CardRenderer.AddLayoutElement(entryRow, -1, 36);
                var erLayout = entryRow.AddComponent<HorizontalLayoutGroup>();
                erLayout.childForceExpandWidth = false; erLayout.childForceExpandHeight = true; erLayout.spacing = 6;
                erLayout.padding = new RectOffset(6, 6, 2, 2);

                // Color dot
                GameObject dotObj = CardRenderer.CreatePanel(entryRow.transform, "Dot", new Vector2(8, 8));
                dotObj.GetComponent<Image>().color = c;
                CardRenderer.AddLayoutElement(dotObj, 8, 8);

                // Card name, stats and type
                string displayText = card.name + stats + $" - {typeName}{resStatus}";
                GameObject infoObj = CardRenderer.CreateText(entryRow.transform, "Info", displayText,
                    11, ColorUtil.TextLight, TextAnchor.MiddleLeft, FontStyle.Normal);
                CardRenderer.AddLayoutElement(infoObj, -1, -1).flexibleWidth = 1;

                // Resurrect button (only for own armies during build)
                if (gm != null && playerNum == gm.currentPlayer && gm.phase == GamePhase.Build &&
                    card.cardType == CardType.Army && !entry.resurrectUsed)
                {
                    // Only a keyword starting with Resurrect:, in any letter case, qualifies; the
                    // loop stops at the first match.
                    bool hasResurrect = false;
                    foreach (var kw in card.keywords)
                        if (kw.StartsWith("Resurrect:", StringComparison.OrdinalIgnoreCase)) { hasResurrect = true; break; }

                    if (hasResurrect)
                    {
                        // Copies the loop index so each button's click handler keeps its own row
                        // index rather than the shared loop variable.
                        int capturedIdx = i;
                        GameObject resBtn = CardRenderer.CreatePanel(entryRow.transform, "ResBtn", new Vector2(70, 28));
                        resBtn.GetComponent<Image>().color = ColorUtil.GoldAccent;
                        CardRenderer.AddLayoutElement(resBtn, 70, 28);
                        GameObject resLabel = CardRenderer.CreateText(resBtn.transform, "RLabel", "Resurrect",
                            10, ColorUtil.TextBlack, TextAnchor.MiddleCenter, FontStyle.Bold);
                        RectTransform rlRect = resLabel.GetComponent<RectTransform>();
                        rlRect.anchorMin = Vector2.zero; rlRect.anchorMax = Vector2.one;
                        rlRect.offsetMin = Vector2.zero; rlRect.offsetMax = Vector2.zero;
                        Button resBtnComp = resBtn.AddComponent<Button>();
                        // Order matters here. Close hides this list, onResurrect lets the caller
                        // react, and the lane picker then reuses the same modal through Show,
                        // which reactivates the overlay.
                        resBtnComp.onClick.AddListener(() => {
                            Close();
                            if (onResurrect != null) onResurrect();
                            ShowResurrectLanePicker(gm, playerNum, capturedIdx);
                        });
                    }
                }
            }

            // The rows are followed by a single Close button, which also appears for an empty
            // graveyard.
            CreateButton("Close", ColorUtil.BgBorder, () => Close());
            overlay.SetActive(true);
        }

        /// <summary>Pick a lane to resurrect into.</summary>
        private void ShowResurrectLanePicker(GameManager gm, int playerNum, int graveyardIndex)
        {
            // Offers one option for each of the three lanes holding fewer than four entries. For
            // example, with lanes holding 4, 2 and 4, only Lane 2 appears, and it passes lane
            // index 1.
            var player = gm.GetPlayer(playerNum);
            var options = new List<(string, Action)>();
            for (int i = 0; i < 3; i++)
            {
                if (player.lanes[i].Count < 4)
                {
                    // Captured per iteration so each option targets its own lane index.
                    int capturedLane = i;
                    options.Add(($"Lane {i + 1}", () => {
                        Close();
                        // Passes the graveyard index and lane under named keys, together with a
                        // lambda that performs the Resurrect call. Any non-null string that
                        // Resurrect returns is logged as a warning rather than shown in the
                        // dialog.
                        gm.ExecuteAction("resurrect", new Dictionary<string, object>
                        {
                            { "graveyard_index", graveyardIndex },
                            { "lane", capturedLane }
                        }, () => {
                            string err = gm.Resurrect(playerNum, graveyardIndex, capturedLane);
                            if (err != null) Debug.LogWarning(err);
                        });
                    }));
                }
            }
            if (options.Count == 0)
            {
                // When every lane is full, a single option that just closes the dialog replaces
                // the lane choices, so the picker still opens.
                options.Add(("All lanes full", () => { Close(); }));
            }
            // Show appends its own Cancel button after these options.
            Show("Choose lane for Resurrect", options);
        }

        public void Close()
        {
            // Only hides the overlay; rows, buttons and preview stay until the next Show method
            // clears them.
            overlay.SetActive(false);
        }

        /// <summary>
        /// Show the game log in a scrollable list.
        /// </summary>
        public void ShowLog(List<string> logs)
        {
            titleText.text = $"Game Log ({logs.Count} entries)";
            ClearButtons();
            HideCardPreview();

            // Caps the list at the 30 newest entries and walks them newest first. With 45 entries,
            // start is 15 and rows are built for indices 44 down to 15. An empty log gives no
            // rows, only Close.
            int start = Math.Max(0, logs.Count - 30);
            for (int i = logs.Count - 1; i >= start; i--)
            {
                string entry = logs[i];
                GameObject logEntry = CardRenderer.CreatePanel(buttonContainer, $"Log_{i}", new Vector2(0, 22));
                var leImage = logEntry.GetComponent<Image>();
                // Shading alternates by each entry's index in the full log, so neighbouring rows
                // always differ.
                leImage.color = (i % 2 == 0) ? new Color(0.10f, 0.08f, 0.06f) : new Color(0.12f, 0.10f, 0.07f);
                CardRenderer.AddLayoutElement(logEntry, -1, 22);

                GameObject logText = CardRenderer.CreateText(logEntry.transform, "Text", entry,
                    10, ColorUtil.TextLight, TextAnchor.MiddleLeft, FontStyle.Normal);
                RectTransform ltRect = logText.GetComponent<RectTransform>();
                ltRect.anchorMin = Vector2.zero;
                ltRect.anchorMax = Vector2.one;
                // Insets the text 6 units from each side of its row.
                ltRect.offsetMin = new Vector2(6, 0);
                ltRect.offsetMax = new Vector2(-6, 0);
            }

            CreateButton("Close", ColorUtil.BgBorder, () => Close());
            overlay.SetActive(true);
        }

        private void ClearButtons()
        {
            // DestroyImmediate removes children at once, so the rows added right after in the same
            // call are the only children the layout sees. Walking backward keeps the indices valid
            // while removing.
            for (int i = buttonContainer.childCount - 1; i >= 0; i--)
                DestroyImmediate(buttonContainer.GetChild(i).gameObject);
        }

        private void CreateButton(string label, Color bgColor, Action onClick)
        {
            // Each button is 36 high across the column's width, and its label also becomes part of
            // the object name.
            GameObject btn = CardRenderer.CreatePanel(buttonContainer, $"Btn_{label}", new Vector2(0, 36));
            Image btnImage = btn.GetComponent<Image>();
            btnImage.color = bgColor;
            CardRenderer.AddLayoutElement(btn, -1, 36);

            GameObject labelObj = CardRenderer.CreateText(btn.transform, "Label", label,
                13, Color.white, TextAnchor.MiddleLeft, FontStyle.Bold);
            RectTransform lblRect = labelObj.GetComponent<RectTransform>();
            lblRect.anchorMin = Vector2.zero;
            lblRect.anchorMax = Vector2.one;
            lblRect.offsetMin = new Vector2(10, 0);
            lblRect.offsetMax = new Vector2(-10, 0);
            Text lblText = labelObj.GetComponent<Text>();
            // The label ignores raycasts so clicks on the text reach the Button underneath.
            lblText.raycastTarget = false;

            Button btnComp = btn.AddComponent<Button>();
            // Wraps the callback so a null onClick makes a button that does nothing when pressed.
            btnComp.onClick.AddListener(() => onClick?.Invoke());
        }
    }
}
