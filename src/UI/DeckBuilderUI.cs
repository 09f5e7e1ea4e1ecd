/*
 * Builds the whole deck-editing screen in code when the component starts, then keeps one working
 * DeckData that every control edits. The card rows add and remove copies, clicking a keep row
 * toggles that keep, and the saved-deck column loads or deletes stored decks. Every change calls
 * RefreshCounts, which rebuilds each count, checkmark and total from the working deck instead of
 * tracking changes one at a time. Save checks the deck, stores a copy through DeckStorage and
 * rebuilds the saved list, and Load replaces the working deck with a copy of the chosen one. Back
 * removes the canvas and this component, then hands over to GameManager's main menu.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MelraVex.UI
{
    /// <summary>
    /// Deck builder. Puts together a DeckData from the card catalogue (a card may be added more
    /// than once) and three keeps, and saves, loads and deletes decks through DeckStorage.
    /// </summary>
    public class DeckBuilderUI : MonoBehaviour
    {
        /// <summary>
        /// These UI references are set only in BuildUI, so RefreshCounts, RefreshSavedList and
        /// SetStatus must not run before it.
        /// </summary>
        private Canvas canvas;
        private InputField nameField;
        private Text cardCountText;
        private Text keepCountText;
        private Text statusText;
        private Transform savedListContent;

        // The deck being edited; its name is taken from the name field when saving.
        private DeckData deck = new DeckData();

        // Count text per catalogue card id and keep row per keep id, updated in place.
        private Dictionary<int, Text> cardCountTexts = new Dictionary<int, Text>();
        /// <summary>
        /// The whole row is kept, not just a text, because RefreshCounts recolours the row's Image
        /// and also looks up its "Check" child.
        /// </summary>
        private Dictionary<int, GameObject> keepRows = new Dictionary<int, GameObject>();

        private void Start()
        {
            // BuildUI must come first, since both refreshes write into the texts and the
            // saved-list content it creates.
            BuildUI();
            RefreshCounts();
            RefreshSavedList();
        }

        private void BuildUI()
        {
            GameObject canvasObj = new GameObject("DeckBuilderCanvas");
            canvas = canvasObj.AddComponent<Canvas>();
            // An overlay canvas draws on top of the scene without a camera, so this screen needs
            // none.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // At 10 or more CleanupUI treats it as an overlay and removes it.
            canvas.sortingOrder = 12;

            var scaler = canvasObj.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // With match 0.5 the scale blends the width and height ratios. At 1280x720 both ratios
            // are 0.667, so the 1500x980 panel below is drawn at about 1000x653 pixels.
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            canvasObj.AddComponent<GraphicRaycaster>();

            // An EventSystem is created only if none exists, because the UI gets no input without
            // one and two of them would conflict.
            if (FindObjectOfType<UnityEngine.EventSystems.EventSystem>() == null)
            {
                var esObj = new GameObject("EventSystem");
                esObj.AddComponent<UnityEngine.EventSystems.EventSystem>();
                esObj.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
            }

            // Background
            GameObject bg = CardRenderer.CreatePanel(canvas.transform, "Background", Vector2.zero);
            RectTransform bgRect = bg.GetComponent<RectTransform>();
            // Anchoring to both corners with zero offsets stretches the background over the whole
            // screen at any resolution.
            bgRect.anchorMin = Vector2.zero; bgRect.anchorMax = Vector2.one;
            bgRect.offsetMin = Vector2.zero; bgRect.offsetMax = Vector2.zero;
            bg.GetComponent<Image>().color = ColorUtil.BgDark;

            GameObject panel = CardRenderer.CreatePanel(bg.transform, "DeckBuilderPanel", new Vector2(1500, 980));
            panel.GetComponent<Image>().color = ColorUtil.BgPanel;
            CardRenderer.AddOutline(panel, ColorUtil.BgBorder, 2f);
            RectTransform panelRect = panel.GetComponent<RectTransform>();
            // The panel is centred at a fixed reference size, so it keeps 210 and 50 reference
            // units of border on each side at 1920x1080.
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            panelRect.anchoredPosition = Vector2.zero;

            VerticalLayoutGroup vlg = panel.AddComponent<VerticalLayoutGroup>();
            // Children are not stretched in height, so each row keeps the height its layout
            // element gives it: title 40, label 20, counts 24, body 680, status 24, buttons 44.
            vlg.childForceExpandWidth = true; vlg.childForceExpandHeight = false;
            vlg.spacing = 8; vlg.padding = new RectOffset(30, 30, 20, 20);
            vlg.childAlignment = TextAnchor.UpperCenter;

            CardRenderer.AddLayoutElement(
                CardRenderer.CreateText(panel.transform, "Title", "Deck Builder", 28, ColorUtil.GoldAccent, TextAnchor.MiddleCenter, FontStyle.Bold),
                -1, 40);

            CardRenderer.AddLayoutElement(
                CardRenderer.CreateText(panel.transform, "NameLabel", "Deck name", 14, ColorUtil.TextLight, TextAnchor.MiddleLeft, FontStyle.Normal),
                -1, 20);
            // OnSave reads this field and OnLoad writes it. It is the only place the deck's name
            // comes from.
            nameField = RegisterUI.CreateInputField(panel.transform, "DeckNameInput", "Deck name...");

            // Counts row
            GameObject countRow = CardRenderer.CreatePanel(panel.transform, "CountRow", new Vector2(0, 24));
            countRow.GetComponent<Image>().color = Color.clear;
            CardRenderer.AddLayoutElement(countRow, -1, 24);
            HorizontalLayoutGroup countHlg = countRow.AddComponent<HorizontalLayoutGroup>();
            // Both count texts are force-expanded, so they split the row's width equally.
            countHlg.childForceExpandWidth = true; countHlg.childForceExpandHeight = true;
            cardCountText = CardRenderer.CreateText(countRow.transform, "CardCount", "", 16,
                ColorUtil.TextLight, TextAnchor.MiddleLeft, FontStyle.Bold).GetComponent<Text>();
            keepCountText = CardRenderer.CreateText(countRow.transform, "KeepCount", "", 16,
                ColorUtil.TextLight, TextAnchor.MiddleLeft, FontStyle.Bold).GetComponent<Text>();

            // Three columns: catalogue, keeps, saved decks
            GameObject body = CardRenderer.CreatePanel(panel.transform, "Body", new Vector2(0, 680));
            body.GetComponent<Image>().color = Color.clear;
            CardRenderer.AddLayoutElement(body, -1, 680);
            HorizontalLayoutGroup bodyHlg = body.AddComponent<HorizontalLayoutGroup>();
            // Width is not forced. The columns share the spare width through their flexible widths
            // of 2, 1 and 1, so the card list gets about twice the width of each other column.
            bodyHlg.childForceExpandWidth = false; bodyHlg.childForceExpandHeight = true;
            bodyHlg.spacing = 16;

            Transform cardList = CreateColumn(body.transform, "Cards", "Cards", 2);
            // Summoned tokens ("Token" in their text) don't go into a deck.
            foreach (var card in CardDatabase.GetAllCards())
                if (!card.description.StartsWith("Token")) CreateCardRow(cardList, card);

            Transform keepList = CreateColumn(body.transform, "Keeps", "Keeps", 1);
            foreach (var keep in CardDatabase.GetAllKeeps())
                CreateKeepRow(keepList, keep);

            // The saved list's content is kept in a field because RefreshSavedList empties and
            // refills it after every save and delete.
            savedListContent = CreateColumn(body.transform, "SavedDecks", "Saved decks", 1);

            var statusObj = CardRenderer.CreateText(panel.transform, "StatusText", "", 14,
                ColorUtil.TextGray, TextAnchor.MiddleCenter, FontStyle.Normal);
            CardRenderer.AddLayoutElement(statusObj, -1, 24);
            statusText = statusObj.GetComponent<Text>();

            // Button row
            GameObject buttonRow = CardRenderer.CreatePanel(panel.transform, "Buttons", new Vector2(0, 44));
            buttonRow.GetComponent<Image>().color = Color.clear;
            CardRenderer.AddLayoutElement(buttonRow, -1, 44);
            HorizontalLayoutGroup btnHlg = buttonRow.AddComponent<HorizontalLayoutGroup>();
            btnHlg.childForceExpandWidth = true; btnHlg.childForceExpandHeight = true;
            btnHlg.spacing = 12;
            // A width of -1 on both buttons lets the force-expanding row split its width between
            // them.
            CreateButton(buttonRow.transform, "SaveBtn", "Save", ColorUtil.AccentGreen, -1, OnSave);
            CreateButton(buttonRow.transform, "BackBtn", "Back", new Color(0.3f, 0.3f, 0.3f), -1, OnBack);
        }

        /// <summary>
        /// A titled column holding a vertical scroll list; returns the list's content transform.
        /// </summary>
        private Transform CreateColumn(Transform parent, string name, string title, float flexibleWidth)
        {
            GameObject column = CardRenderer.CreatePanel(parent, name, Vector2.zero);
            column.GetComponent<Image>().color = Color.clear;
            // Preferred width and height stay unset (-1), so only the flexible width decides this
            // column's share of the body row.
            CardRenderer.AddLayoutElement(column, -1, -1).flexibleWidth = flexibleWidth;
            VerticalLayoutGroup colVlg = column.AddComponent<VerticalLayoutGroup>();
            colVlg.childForceExpandWidth = true; colVlg.childForceExpandHeight = false;
            colVlg.spacing = 6;

            CardRenderer.AddLayoutElement(
                CardRenderer.CreateText(column.transform, "Header", title, 16, ColorUtil.GoldAccent, TextAnchor.MiddleLeft, FontStyle.Bold),
                -1, 24);

            var scrollObj = new GameObject("ScrollView", typeof(RectTransform), typeof(ScrollRect), typeof(Image));
            scrollObj.transform.SetParent(column.transform, false);
            scrollObj.GetComponent<Image>().color = new Color(0.08f, 0.07f, 0.05f);
            // The header's 24, the spacing of 6 and this 650 add up exactly to the body's height
            // of 680.
            CardRenderer.AddLayoutElement(scrollObj, preferredHeight: 650);

            var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(Mask), typeof(Image));
            viewport.transform.SetParent(scrollObj.transform, false);
            // The Mask clips the rows to the viewport's rectangle. Without it, long lists would
            // draw outside the column.
            viewport.GetComponent<Image>().color = Color.white;
            var vpRect = viewport.GetComponent<RectTransform>();
            vpRect.anchorMin = Vector2.zero; vpRect.anchorMax = Vector2.one;
            vpRect.offsetMin = Vector2.zero; vpRect.offsetMax = Vector2.zero;

            var content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            content.transform.SetParent(viewport.transform, false);
            var cRect = content.GetComponent<RectTransform>();
            // Anchoring the content to the top edge with a top pivot makes it grow downward from
            // the header as rows are added.
            cRect.anchorMin = new Vector2(0, 1); cRect.anchorMax = new Vector2(1, 1);
            cRect.pivot = new Vector2(0.5f, 1);
            cRect.offsetMin = Vector2.zero; cRect.offsetMax = Vector2.zero;

            var contentVlg = content.GetComponent<VerticalLayoutGroup>();
            contentVlg.childForceExpandWidth = true; contentVlg.childForceExpandHeight = false;
            contentVlg.spacing = 4f;
            contentVlg.padding = new RectOffset(8, 8, 8, 8);
            // The fitter sets the content's height to the rows' total preferred height. That
            // height, compared with the viewport's, is what lets the ScrollRect scroll.
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scrollRect = scrollObj.GetComponent<ScrollRect>();
            scrollRect.viewport = vpRect;
            scrollRect.content = cRect;
            // Only vertical scrolling is enabled, and the sensitivity of 20 sets how far one
            // mouse-wheel step moves the list.
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.scrollSensitivity = 20f;

            return content.transform;
        }

        private void CreateCardRow(Transform parent, CardData card)
        {
            GameObject row = CardRenderer.CreatePanel(parent, $"Card_{card.name}", new Vector2(0, 30));
            row.GetComponent<Image>().color = new Color(0.14f, 0.12f, 0.09f);
            CardRenderer.AddLayoutElement(row, -1, 30);
            HorizontalLayoutGroup hlg = row.AddComponent<HorizontalLayoutGroup>();
            hlg.childForceExpandWidth = false; hlg.childForceExpandHeight = true;
            hlg.spacing = 8;
            hlg.padding = new RectOffset(8, 8, 2, 2);

            CardRenderer.AddLayoutElement(CardRenderer.CreateText(row.transform, "Name", card.name, 14,
                ColorUtil.TextLight, TextAnchor.MiddleLeft, FontStyle.Bold), -1, -1).flexibleWidth = 1;
            CardRenderer.AddLayoutElement(CardRenderer.CreateText(row.transform, "Cost", card.CostString, 13,
                ColorUtil.TextGray, TextAnchor.MiddleLeft, FontStyle.Normal), 90, -1);
            CardRenderer.AddLayoutElement(CardRenderer.CreateText(row.transform, "Type", ColorUtil.TypeNames[card.cardType], 13,
                ColorUtil.TextGray, TextAnchor.MiddleLeft, FontStyle.Normal), 80, -1);

            // The id is copied into a local so that both button lambdas and the count-text key
            // refer to this card.
            int id = card.id;
            CreateButton(row.transform, $"Remove_{card.name}", "-", new Color(0.6f, 0.15f, 0.15f), 30, () =>
            {
                // Remove takes out one copy; a card not in the deck leaves it unchanged.
                deck.cardIds.Remove(id);
                // Every edit is followed by a full RefreshCounts, so the row counts and the totals
                // never drift from deck.cardIds.
                RefreshCounts();
            });
            var countObj = CardRenderer.CreateText(row.transform, "Count", "0", 14,
                ColorUtil.TextLight, TextAnchor.MiddleCenter, FontStyle.Bold);
            CardRenderer.AddLayoutElement(countObj, 30, -1);
            // RefreshCounts walks this dictionary, so only catalogue rows created here get their
            // count updated.
            cardCountTexts[id] = countObj.GetComponent<Text>();
            CreateButton(row.transform, $"Add_{card.name}", "+", ColorUtil.AccentGreen, 30, () =>
            {
                // No upper limit is checked here. A 51st card shows "Cards: 51/50", and OnSave
                // then refuses the deck until it has exactly 50.
                deck.cardIds.Add(id);
                RefreshCounts();
            });
        }

        private void CreateKeepRow(Transform parent, CardData keep)
        {
            GameObject row = CardRenderer.CreatePanel(parent, $"Keep_{keep.name}", new Vector2(0, 30));
            row.GetComponent<Image>().color = new Color(0.15f, 0.12f, 0.09f);
            CardRenderer.AddLayoutElement(row, -1, 30);
            HorizontalLayoutGroup hlg = row.AddComponent<HorizontalLayoutGroup>();
            hlg.childForceExpandWidth = false; hlg.childForceExpandHeight = true;
            hlg.spacing = 8;
            hlg.padding = new RectOffset(8, 8, 2, 2);

            // Check indicator, redrawn by RefreshCounts
            CardRenderer.AddLayoutElement(CardRenderer.CreateText(row.transform, "Check", "[ ]", 14,
                ColorUtil.TextGray, TextAnchor.MiddleLeft, FontStyle.Normal), 28, -1);
            CardRenderer.AddLayoutElement(CardRenderer.CreateText(row.transform, "Name", keep.name, 14,
                ColorUtil.TextLight, TextAnchor.MiddleLeft, FontStyle.Normal), -1, -1).flexibleWidth = 1;
            CardRenderer.AddLayoutElement(CardRenderer.CreateText(row.transform, "Cost", keep.CostString, 13,
                ColorUtil.TextGray, TextAnchor.MiddleLeft, FontStyle.Normal), 50, -1);

            int id = keep.id;
            // Registering the row here lets RefreshCounts recolour it and set its check text.
            keepRows[id] = row;
            // Clicking the row toggles the keep in or out of the deck.
            row.AddComponent<Button>().onClick.AddListener(() =>
            {
                // List.Remove returns false when the id is absent, and then it is added. With
                // keepIds [2], clicking keep 7 gives [2, 7], and clicking it again gives [2].
                // Nothing here caps the count at 3; OnSave enforces that.
                if (!deck.keepIds.Remove(id)) deck.keepIds.Add(id);
                RefreshCounts();
            });
        }

        private void RefreshCounts()
        {
            foreach (var kv in cardCountTexts)
            {
                // Each count comes from the whole id list. With cardIds [5, 9, 5], the row for
                // card 5 shows 2, the row for card 9 shows 1, and every other row shows 0.
                int n = deck.cardIds.FindAll(c => c == kv.Key).Count;
                kv.Value.text = n.ToString();
            }
            foreach (var kv in keepRows)
            {
                bool chosen = deck.keepIds.Contains(kv.Key);
                // The unchosen colour is the same as the one CreateKeepRow starts with, so an
                // untouched row looks unchanged after a refresh.
                kv.Value.GetComponent<Image>().color = chosen
                    ? new Color(0.25f, 0.2f, 0.1f)
                    : new Color(0.15f, 0.12f, 0.09f);
                // The lookup depends on the child being named "Check" in CreateKeepRow. If that
                // name changes, Find returns null and this line throws.
                Text check = kv.Value.transform.Find("Check").GetComponent<Text>();
                check.text = chosen ? "[x]" : "[ ]";
                check.color = chosen ? ColorUtil.GoldAccent : ColorUtil.TextGray;
            }
            // The totals show the current counts against the required 50 cards and 3 keeps, even
            // when a count is over the limit.
            cardCountText.text = $"Cards: {deck.cardIds.Count}/50";
            keepCountText.text = $"Keeps: {deck.keepIds.Count}/3";
        }

        private void RefreshSavedList()
        {
            // Destroy is deferred to the end of the frame; the list is only rebuilt here.
            foreach (Transform child in savedListContent)
                Destroy(child.gameObject);

            // The list is read from DeckStorage again on every rebuild, so it shows whatever was
            // saved or deleted just before.
            var saved = DeckStorage.LoadAll();
            if (saved.Count == 0)
            {
                CardRenderer.AddLayoutElement(CardRenderer.CreateText(savedListContent, "Empty", "No saved decks.",
                    14, ColorUtil.TextGray, TextAnchor.MiddleCenter, FontStyle.Normal), -1, 40);
                // Returning here leaves only the placeholder text in the column when there are no
                // saved decks.
                return;
            }

            foreach (var d in saved)
            {
                GameObject row = CardRenderer.CreatePanel(savedListContent, $"Deck_{d.name}", new Vector2(0, 36));
                row.GetComponent<Image>().color = new Color(0.14f, 0.12f, 0.09f);
                CardRenderer.AddLayoutElement(row, -1, 36);
                HorizontalLayoutGroup hlg = row.AddComponent<HorizontalLayoutGroup>();
                hlg.childForceExpandWidth = false; hlg.childForceExpandHeight = true;
                hlg.spacing = 8;
                hlg.padding = new RectOffset(8, 8, 3, 3);

                CardRenderer.AddLayoutElement(CardRenderer.CreateText(row.transform, "Name", d.name, 14,
                    ColorUtil.TextLight, TextAnchor.MiddleLeft, FontStyle.Bold), -1, -1).flexibleWidth = 1;
                // In C#, each foreach iteration has its own d, so every Load and Delete button
                // acts on its own deck.
                CreateButton(row.transform, $"Load_{d.name}", "Load", ColorUtil.AccentGreen, 70, () => OnLoad(d));
                // The deck is deleted by name alone, and the list is then rebuilt from storage by
                // OnDelete.
                CreateButton(row.transform, $"Delete_{d.name}", "Delete", new Color(0.6f, 0.15f, 0.15f), 70, () => OnDelete(d.name));
            }
        }

        private void OnSave()
        {
            // The name is trimmed before the check. "  Fire " becomes "Fire", and a name of only
            // spaces becomes empty and is reported as missing.
            deck.name = nameField.text.Trim();
            if (!deck.IsValid)
            {
                // Every unmet condition of DeckData.IsValid is named.
                var missing = new List<string>();
                if (string.IsNullOrEmpty(deck.name)) missing.Add("Enter a deck name.");
                if (deck.cardIds.Count != 50) missing.Add($"The deck needs 50 cards ({deck.cardIds.Count} chosen).");
                if (deck.keepIds.Count != 3) missing.Add($"Pick 3 keeps ({deck.keepIds.Count} chosen).");
                // The messages are joined into one line. With a name, 48 cards and 3 keeps, the
                // status reads "The deck needs 50 cards (48 chosen)."
                SetStatus(string.Join(" ", missing), true);
                return;
            }

            // A copy is saved, so later edits here do not touch the stored deck.
            DeckStorage.Save(new DeckData
            {
                name = deck.name,
                cardIds = new List<int>(deck.cardIds),
                keepIds = new List<int>(deck.keepIds)
            });
            // The working deck stays loaded after saving, so further edits can be saved again
            // under the same name.
            SetStatus($"Deck \"{deck.name}\" saved.", false);
            RefreshSavedList();
        }

        private void OnLoad(DeckData saved)
        {
            // The lists are copied, so editing the loaded deck leaves the object returned by
            // DeckStorage.LoadAll unchanged.
            deck = new DeckData
            {
                name = saved.name,
                cardIds = new List<int>(saved.cardIds),
                keepIds = new List<int>(saved.keepIds)
            };
            // The name field is filled from the loaded deck because OnSave takes the name from the
            // field, not from deck.name.
            nameField.text = saved.name;
            // The refresh redraws every card count and keep row to match the loaded lists.
            RefreshCounts();
            SetStatus($"Deck \"{saved.name}\" loaded.", false);
        }

        private void OnDelete(string name)
        {
            // The status names the deck that was asked for, whatever DeckStorage.Delete did with
            // that name.
            DeckStorage.Delete(name);
            SetStatus($"Deck \"{name}\" deleted.", false);
            RefreshSavedList();
        }

        private void SetStatus(string message, bool isError)
        {
            statusText.text = message;
            // Errors are shown in red and all other messages in the accent green, in the one
            // status line under the columns.
            statusText.color = isError ? new Color(0.9f, 0.3f, 0.3f) : ColorUtil.AccentGreen;
        }

        /// <summary>
        /// A button with a centred label; a width of -1 leaves the width to the layout group.
        /// </summary>
        private void CreateButton(Transform parent, string name, string label, Color bgColor, float width, UnityEngine.Events.UnityAction onClick)
        {
            // Mathf.Max keeps the panel's starting size from going negative when the width is -1.
            // The real width then comes from the layout.
            GameObject btn = CardRenderer.CreatePanel(parent, name, new Vector2(Mathf.Max(width, 0f), 44));
            btn.GetComponent<Image>().color = bgColor;
            CardRenderer.AddLayoutElement(btn, preferredWidth: width);

            GameObject lbl = CardRenderer.CreateText(btn.transform, "Label", label,
                16, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            RectTransform lblRt = lbl.GetComponent<RectTransform>();
            // The label is stretched over the whole button, so its centred text stays centred
            // whatever width the layout gives the button.
            lblRt.anchorMin = Vector2.zero;
            lblRt.anchorMax = Vector2.one;
            lblRt.offsetMin = Vector2.zero;
            lblRt.offsetMax = Vector2.zero;
            // The label is not a raycast target, so pointer hits fall on the button's own Image.
            lbl.GetComponent<Text>().raycastTarget = false;

            // The Button goes on the panel object itself, so a click anywhere on the coloured area
            // calls onClick.
            btn.AddComponent<Button>().onClick.AddListener(onClick);
        }

        private void OnBack()
        {
            // The builder is removed before GameManager shows the main menu.
            Close();
            GameManager.Instance.ShowMainMenu();
        }

        private void Close()
        {
            // The canvas is a separate root object, so it is destroyed on its own.
            if (canvas != null) Destroy(canvas.gameObject);
            // Destroy(this) removes only this component. The GameObject it sits on is not
            // destroyed here.
            Destroy(this);
        }
    }
}
