/*
 * Builds a full-screen online lobby in code at Start, then adds a LobbyManager to the same
 * GameObject, subscribes to its events and connects. From then on, lobby events drive the UI. A
 * change to the user list rebuilds the scrollable rows, each with a challenge button. An incoming
 * challenge opens a modal popup that remembers the challenge id, and sent, declined and error
 * messages share one waiting line. Starting a game and pressing Back both go through Close, which
 * disconnects and destroys the lobby component, the canvas and this component before handing
 * control to GameManager.
 */
using UnityEngine;
using UnityEngine.UI;
using MelraVex.Network;

namespace MelraVex.UI
{
    public class LobbyUI : MonoBehaviour
    {
        /// <summary>
        /// Root canvas created in BuildUI; destroying its GameObject in Close removes every lobby
        /// element, including the challenge popup that lives under the background.
        /// </summary>
        private Canvas canvas;
        private LobbyManager lobby;
        /// <summary>
        /// Assigned as a side effect of CreateScrollView; RefreshUserList empties and refills its
        /// children on every user change.
        /// </summary>
        private Transform userListContent;
        private Text statusText;
        private Text userCountText;
        private GameObject challengePopup;
        private Text challengePopupText;
        /// <summary>
        /// Holds only the id of the most recently shown challenge, so a second incoming challenge
        /// before the player answers overwrites it and the answer goes to the newer one.
        /// </summary>
        private int pendingChallengeId;
        /// <summary>
        /// Shared by sent, declined, error and accept messages; each assignment replaces whatever
        /// was shown before.
        /// </summary>
        private Text waitingText;

        /// <summary>
        /// BuildUI must run first because the handlers wired in ConnectLobby write to statusText,
        /// waitingText and userListContent, which stay null until BuildUI assigns them.
        /// </summary>
        private void Start()
        {
            BuildUI();
            ConnectLobby();
        }

        private void BuildUI()
        {
            var canvasObj = new GameObject("LobbyCanvas");
            canvas = canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvases are drawn in sorting order, so this one draws above overlay
            // canvases with a lower order.
            canvas.sortingOrder = 15;
            var scaler = canvasObj.AddComponent<CanvasScaler>();
            // With a 1920x1080 reference and a 0.5 match, width and height weigh equally, e.g. at
            // 3840x2160 both ratios are 2 and the UI is drawn twice as large.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            canvasObj.AddComponent<GraphicRaycaster>();

            var bg = CardRenderer.CreatePanel(canvas.transform, "Background", Vector2.zero);
            var bgRect = bg.GetComponent<RectTransform>();
            // Anchors at 0 and 1 with zero offsets stretch the background over the whole canvas.
            bgRect.anchorMin = Vector2.zero; bgRect.anchorMax = Vector2.one;
            bgRect.offsetMin = Vector2.zero; bgRect.offsetMax = Vector2.zero;
            bg.GetComponent<Image>().color = ColorUtil.BgDark;

            var panel = CardRenderer.CreatePanel(bg.transform, "LobbyPanel", new Vector2(500, 600));
            panel.GetComponent<Image>().color = ColorUtil.BgPanel;
            CardRenderer.AddOutline(panel, ColorUtil.BgBorder, 2f);
            var pr = panel.GetComponent<RectTransform>();
            pr.anchorMin = new Vector2(0.5f, 0.5f); pr.anchorMax = new Vector2(0.5f, 0.5f);
            pr.pivot = new Vector2(0.5f, 0.5f);
            pr.anchoredPosition = Vector2.zero;
            var vlg = panel.AddComponent<VerticalLayoutGroup>();
            // Height is not force-expanded, so each child gets the preferred height from its
            // layout element (44 for the title, 22 for the welcome line, and so on).
            vlg.childForceExpandWidth = true; vlg.childForceExpandHeight = false;
            vlg.spacing = 10f;
            vlg.padding = new RectOffset(30, 30, 30, 30);
            vlg.childAlignment = TextAnchor.UpperCenter;

            var title = CardRenderer.CreateText(panel.transform, "Title", "Online Lobby", 32,
                ColorUtil.GoldAccent, TextAnchor.MiddleCenter, FontStyle.Bold);
            CardRenderer.AddLayoutElement(title, preferredHeight: 44);

            // Only a null DisplayName falls back to Username; an empty one is shown as empty.
            var welcome = CardRenderer.CreateText(panel.transform, "Welcome",
                $"Eingeloggt als: {NetworkConfig.DisplayName ?? NetworkConfig.Username}", 14,
                ColorUtil.TextGray, TextAnchor.MiddleCenter, FontStyle.Normal);
            CardRenderer.AddLayoutElement(welcome, preferredHeight: 22);

            var statusRow = CardRenderer.CreatePanel(panel.transform, "StatusRow", new Vector2(0, 24));
            statusRow.GetComponent<Image>().color = Color.clear;
            CardRenderer.AddLayoutElement(statusRow, preferredHeight: 24);
            // Force-expanded width splits the row between the left-aligned status text and the
            // right-aligned player count.
            var hlg = statusRow.AddComponent<HorizontalLayoutGroup>();
            hlg.childForceExpandWidth = true; hlg.childForceExpandHeight = true;
            hlg.spacing = 10f;

            // Stays amber "connecting" text until the lobby's connected or disconnected event
            // replaces both the text and the color.
            var statusObj = CardRenderer.CreateText(statusRow.transform, "Status", "Verbinde...", 13,
                new Color(0.9f, 0.7f, 0.1f), TextAnchor.MiddleLeft, FontStyle.Normal);
            statusText = statusObj.GetComponent<Text>();

            var countObj = CardRenderer.CreateText(statusRow.transform, "Count", "0 players online", 13,
                ColorUtil.TextGray, TextAnchor.MiddleRight, FontStyle.Normal);
            userCountText = countObj.GetComponent<Text>();

            // The returned ScrollView is not kept; the call matters for assigning userListContent.
            CreateScrollView(panel.transform, 340);

            var waitObj = CardRenderer.CreateText(panel.transform, "WaitingText", "", 14,
                ColorUtil.GoldAccent, TextAnchor.MiddleCenter, FontStyle.Normal);
            CardRenderer.AddLayoutElement(waitObj, preferredHeight: 24);
            waitingText = waitObj.GetComponent<Text>();

            var backBtn = CardRenderer.CreatePanel(panel.transform, "Btn_Back", new Vector2(0, 44));
            backBtn.GetComponent<Image>().color = new Color(0.3f, 0.28f, 0.25f);
            CardRenderer.AddLayoutElement(backBtn, preferredHeight: 44);
            var backLabel = CardRenderer.CreateText(backBtn.transform, "Label", "Back", 16,
                ColorUtil.TextLight, TextAnchor.MiddleCenter, FontStyle.Bold);
            var blr = backLabel.GetComponent<RectTransform>();
            blr.anchorMin = Vector2.zero; blr.anchorMax = Vector2.one;
            blr.offsetMin = Vector2.zero; blr.offsetMax = Vector2.zero;
            // Disabling raycasts on the label lets clicks fall through to the parent's Image,
            // which the Button uses as its hit area.
            backLabel.GetComponent<Text>().raycastTarget = false;
            var backButton = backBtn.AddComponent<Button>();
            backButton.onClick.AddListener(OnBackClicked);

            // Built under the background after the panel, so as the later sibling the popup draws
            // over the panel and its dim layer covers it.
            BuildChallengePopup(bg.transform);
        }

        private GameObject CreateScrollView(Transform parent, float height)
        {
            var scrollObj = new GameObject("ScrollView", typeof(RectTransform), typeof(ScrollRect), typeof(Image));
            scrollObj.transform.SetParent(parent, false);
            scrollObj.GetComponent<Image>().color = new Color(0.08f, 0.07f, 0.05f);
            CardRenderer.AddLayoutElement(scrollObj, preferredHeight: height);

            // The Mask clips the user rows to the viewport's rectangle, and the viewport fills the
            // whole ScrollView.
            var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(Mask), typeof(Image));
            viewport.transform.SetParent(scrollObj.transform, false);
            viewport.GetComponent<Image>().color = Color.white;
            var vpRect = viewport.GetComponent<RectTransform>();
            vpRect.anchorMin = Vector2.zero; vpRect.anchorMax = Vector2.one;
            vpRect.offsetMin = Vector2.zero; vpRect.offsetMax = Vector2.zero;

            var content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            content.transform.SetParent(viewport.transform, false);
            var cRect = content.GetComponent<RectTransform>();
            // Anchored to the top edge and stretched horizontally with a top pivot, so added rows
            // extend the content downward and the list starts scrolled to the top.
            cRect.anchorMin = new Vector2(0, 1); cRect.anchorMax = new Vector2(1, 1);
            cRect.pivot = new Vector2(0.5f, 1);
            cRect.offsetMin = new Vector2(0, 0); cRect.offsetMax = new Vector2(0, 0);

            var contentVlg = content.GetComponent<VerticalLayoutGroup>();
            contentVlg.childForceExpandWidth = true; contentVlg.childForceExpandHeight = false;
            contentVlg.spacing = 4f;
            contentVlg.padding = new RectOffset(8, 8, 8, 8);

            var csf = content.GetComponent<ContentSizeFitter>();
            // Content height follows its rows. With 44 px rows, 4 px spacing and 8+8 padding, five
            // users need 5*44+4*4+16 = 252 px and fit in the 340 px view. Seven need 7*44+6*4+16 =
            // 348 px and become scrollable.
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scrollRect = scrollObj.GetComponent<ScrollRect>();
            scrollRect.viewport = vpRect;
            scrollRect.content = cRect;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.scrollSensitivity = 20f;

            userListContent = content.transform;
            return scrollObj;
        }

        private void BuildChallengePopup(Transform parent)
        {
            // Full-screen layer with 70% black covers and dims the lobby while a challenge is
            // pending.
            challengePopup = CardRenderer.CreatePanel(parent, "ChallengePopup", Vector2.zero);
            var rect = challengePopup.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
            challengePopup.GetComponent<Image>().color = new Color(0, 0, 0, 0.7f);

            // Anchors and pivot are set to the middle, with a fixed 380x200 size.
            var panelObj = CardRenderer.CreatePanel(challengePopup.transform, "PopupInner", new Vector2(380, 200));
            panelObj.GetComponent<Image>().color = ColorUtil.BgPanel;
            CardRenderer.AddOutline(panelObj, ColorUtil.GoldAccent, 2f);
            var pr = panelObj.GetComponent<RectTransform>();
            pr.anchorMin = new Vector2(0.5f, 0.5f); pr.anchorMax = new Vector2(0.5f, 0.5f);
            pr.pivot = new Vector2(0.5f, 0.5f);

            var vlg = panelObj.AddComponent<VerticalLayoutGroup>();
            vlg.childForceExpandWidth = true; vlg.childForceExpandHeight = false;
            vlg.spacing = 12f; vlg.padding = new RectOffset(30, 30, 30, 30);
            vlg.childAlignment = TextAnchor.MiddleCenter;

            var popTitle = CardRenderer.CreateText(panelObj.transform, "PopTitle", "Herausforderung!",
                22, ColorUtil.GoldAccent, TextAnchor.MiddleCenter, FontStyle.Bold);
            CardRenderer.AddLayoutElement(popTitle, preferredHeight: 30);

            var popTextObj = CardRenderer.CreateText(panelObj.transform, "PopText", "",
                16, ColorUtil.TextLight, TextAnchor.MiddleCenter, FontStyle.Normal);
            CardRenderer.AddLayoutElement(popTextObj, preferredHeight: 30);
            // Filled with the challenger's name by ShowChallengePopup.
            challengePopupText = popTextObj.GetComponent<Text>();

            var btnRow = CardRenderer.CreatePanel(panelObj.transform, "BtnRow", new Vector2(0, 44));
            btnRow.GetComponent<Image>().color = Color.clear;
            CardRenderer.AddLayoutElement(btnRow, preferredHeight: 44);
            var hlg = btnRow.AddComponent<HorizontalLayoutGroup>();
            hlg.childForceExpandWidth = true; hlg.childForceExpandHeight = true;
            hlg.spacing = 16f;

            var acceptBtn = CardRenderer.CreatePanel(btnRow.transform, "AcceptBtn", new Vector2(0, 44));
            acceptBtn.GetComponent<Image>().color = ColorUtil.AccentGreen;
            var acceptLabel = CardRenderer.CreateText(acceptBtn.transform, "Label", "Annehmen", 16,
                Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            var alr = acceptLabel.GetComponent<RectTransform>();
            alr.anchorMin = Vector2.zero; alr.anchorMax = Vector2.one;
            alr.offsetMin = Vector2.zero; alr.offsetMax = Vector2.zero;
            acceptLabel.GetComponent<Text>().raycastTarget = false;
            var acceptButton = acceptBtn.AddComponent<Button>();
            // Accept and decline share one handler and differ only in the flag passed.
            acceptButton.onClick.AddListener(() => OnChallengeRespond(true));

            var declineBtn = CardRenderer.CreatePanel(btnRow.transform, "DeclineBtn", new Vector2(0, 44));
            declineBtn.GetComponent<Image>().color = new Color(0.6f, 0.15f, 0.15f);
            var declineLabel = CardRenderer.CreateText(declineBtn.transform, "Label", "Ablehnen", 16,
                Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            var dlr = declineLabel.GetComponent<RectTransform>();
            dlr.anchorMin = Vector2.zero; dlr.anchorMax = Vector2.one;
            dlr.offsetMin = Vector2.zero; dlr.offsetMax = Vector2.zero;
            declineLabel.GetComponent<Text>().raycastTarget = false;
            var declineButton = declineBtn.AddComponent<Button>();
            declineButton.onClick.AddListener(() => OnChallengeRespond(false));

            // Stays hidden until ShowChallengePopup activates it; OnChallengeRespond hides it
            // again.
            challengePopup.SetActive(false);
        }

        // ---- Lobby Logic ----

        private void ConnectLobby()
        {
            // Added to this component's own GameObject; Close disconnects and destroys it.
            lobby = gameObject.AddComponent<LobbyManager>();
            lobby.OnUsersChanged += RefreshUserList;
            lobby.OnChallengeReceived += ShowChallengePopup;
            lobby.OnChallengeSent += OnChallengeSent;
            lobby.OnChallengeDeclined += OnChallengeDeclined;
            lobby.OnGameStarting += OnGameStarting;
            // Errors go to the waiting line, not the connection status.
            lobby.OnError += (msg) => { waitingText.text = msg; };
            lobby.OnConnectedEvent += () => { statusText.text = "Verbunden"; statusText.color = ColorUtil.AccentGreen; };
            lobby.OnDisconnectedEvent += () => { statusText.text = "Getrennt"; statusText.color = new Color(0.9f, 0.3f, 0.3f); };
            // Connect comes last, so every handler is already subscribed when the lobby starts
            // raising events.
            lobby.Connect();
        }

        /// <summary>
        /// Rebuilds the list from scratch each time. Unity's Destroy takes effect at the end of the
        /// frame, so the old rows are removed after the new ones have been created.
        /// </summary>
        private void RefreshUserList()
        {
            foreach (Transform child in userListContent)
                Destroy(child.gameObject);

            // Counts every entry in OnlineUsers; the text reads "0 players online" until the first
            // refresh.
            userCountText.text = $"{lobby.OnlineUsers.Count} players online";

            // An empty list gets one 40 px placeholder row instead of user rows.
            if (lobby.OnlineUsers.Count == 0)
            {
                var empty = CardRenderer.CreateText(userListContent, "Empty", "No other players online.",
                    14, ColorUtil.TextGray, TextAnchor.MiddleCenter, FontStyle.Normal);
                CardRenderer.AddLayoutElement(empty, preferredHeight: 40);
                return;
            }

            foreach (var user in lobby.OnlineUsers)
            {
                var row = CardRenderer.CreatePanel(userListContent, $"User_{user.id}", new Vector2(0, 44));
                row.GetComponent<Image>().color = new Color(0.14f, 0.12f, 0.09f);
                CardRenderer.AddLayoutElement(row, preferredHeight: 44);
                var hlg = row.AddComponent<HorizontalLayoutGroup>();
                // Width is not force-expanded, so the name's flexible width takes the space left
                // over and pushes the fixed 140 px button to the right end of the row.
                hlg.childForceExpandWidth = false; hlg.childForceExpandHeight = true;
                hlg.spacing = 10f;
                hlg.padding = new RectOffset(12, 12, 4, 4);

                var nameObj = CardRenderer.CreateText(row.transform, "Name",
                    user.displayName ?? user.username, 15,
                    ColorUtil.TextLight, TextAnchor.MiddleLeft, FontStyle.Bold);
                CardRenderer.AddLayoutElement(nameObj, -1f, -1f).flexibleWidth = 1f;

                var challengeBtnObj = CardRenderer.CreatePanel(row.transform, "ChallengeBtn", new Vector2(140, 34));
                challengeBtnObj.GetComponent<Image>().color = ColorUtil.AccentGreen;
                CardRenderer.AddLayoutElement(challengeBtnObj, preferredWidth: 140, preferredHeight: 34);
                var challengeLabel = CardRenderer.CreateText(challengeBtnObj.transform, "Label", "Herausfordern",
                    13, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
                var chlr = challengeLabel.GetComponent<RectTransform>();
                chlr.anchorMin = Vector2.zero; chlr.anchorMax = Vector2.one;
                chlr.offsetMin = Vector2.zero; chlr.offsetMax = Vector2.zero;
                challengeLabel.GetComponent<Text>().raycastTarget = false;
                // The lambda captures this int copy, so a click sends the id the row was built
                // with.
                int capturedId = user.id;
                var chBtn = challengeBtnObj.AddComponent<Button>();
                chBtn.onClick.AddListener(() => OnChallengeUser(capturedId));
            }
        }

        /// <summary>
        /// Only forwards the request; the result comes back through the lobby's OnChallengeSent or
        /// OnError events.
        /// </summary>
        private void OnChallengeUser(int userId)
        {
            lobby.SendChallenge(userId);
        }

        /// <summary>
        /// The challenge id is not stored; only the target name is shown.
        /// </summary>
        private void OnChallengeSent(int challengeId, string targetName)
        {
            waitingText.text = $"Warte auf Antwort von {targetName}...";
        }

        private void OnChallengeDeclined(string name)
        {
            waitingText.text = $"{name} hat abgelehnt.";
        }

        private void ShowChallengePopup(int challengeId, string challengerName)
        {
            // Stored so OnChallengeRespond can answer this challenge after the player clicks.
            pendingChallengeId = challengeId;
            challengePopupText.text = $"{challengerName} fordert dich heraus!";
            challengePopup.SetActive(true);
        }

        private void OnChallengeRespond(bool accept)
        {
            // The popup closes after either answer. Accepting only shows a starting message; the
            // actual switch waits for the lobby's OnGameStarting, and declining leaves the waiting
            // line unchanged.
            lobby.RespondToChallenge(pendingChallengeId, accept);
            challengePopup.SetActive(false);
            if (accept)
            {
                waitingText.text = "Spiel wird gestartet...";
            }
        }

        /// <summary>
        /// Close runs first so the lobby is disconnected and its UI removed before GameManager
        /// starts the online game with the given id.
        /// </summary>
        private void OnGameStarting(int gameId)
        {
            Close();
            GameManager.Instance.StartOnlineGame(gameId);
        }

        /// <summary>
        /// Tears down the lobby the same way as a game start, then returns to the main menu.
        /// </summary>
        private void OnBackClicked()
        {
            Close();
            GameManager.Instance.ShowMainMenu();
        }

        /// <summary>
        /// The null checks use Unity's overloaded equality, which also treats destroyed objects as
        /// null. Destroy(this) removes only this component, leaving the GameObject in place.
        /// Because Destroy is deferred to the end of the frame, the caller's GameManager call still
        /// runs after Close returns.
        /// </summary>
        private void Close()
        {
            if (lobby != null)
            {
                lobby.Disconnect();
                Destroy(lobby);
            }
            if (canvas != null)
                Destroy(canvas.gameObject);
            Destroy(this);
        }
    }
}
