/*
 * Builds a self-contained registration screen in code when the component starts. It has its own
 * overlay canvas and a centred form with username, display name, two password fields, an error
 * line, and Register and Back buttons. Pressing Register checks the inputs locally, blocks further
 * submits and starts an AuthClient.Register coroutine, whose callback either opens the main menu
 * or shows the error. Success and Back both tear the screen down by destroying the canvas and this
 * component, and Back attaches a LoginUI in its place. The static helpers build input fields,
 * buttons and spacers for any vertical layout.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MelraVex.UI
{
    /// <summary>
    /// Registration screen.
    /// Creates account with username, display name, password.
    /// </summary>
    public class RegisterUI : MonoBehaviour
    {
        /// <summary>
        /// The screen's own canvas; destroying its object removes every element built below.
        /// </summary>
        private Canvas canvas;
        private InputField usernameField;
        private InputField displayNameField;
        private InputField passwordField;
        private InputField password2Field;
        private Text errorText;
        private Button registerButton;
        private Button backButton;
        /// <summary>
        /// True while a registration request is in flight, blocking repeat submits until
        /// OnRegisterResult runs.
        /// </summary>
        private bool isLoading = false;

        private void Start()
        {
            BuildUI();
        }

        private void BuildUI()
        {
            GameObject canvasObj = new GameObject("RegisterCanvas");
            canvas = canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 20 draws this canvas over overlay canvases with a lower order.
            canvas.sortingOrder = 20;

            var scaler = canvasObj.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Scales from a 1920 by 1080 reference, weighting width and height equally.
            scaler.matchWidthOrHeight = 0.5f;
            canvasObj.AddComponent<GraphicRaycaster>();

            // Without an EventSystem in the scene, the fields and buttons would get no input, so
            // one is created only if none exists.
            if (FindObjectOfType<UnityEngine.EventSystems.EventSystem>() == null)
            {
                var esObj = new GameObject("EventSystem");
                esObj.AddComponent<UnityEngine.EventSystems.EventSystem>();
                esObj.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
            }

            // Background
            GameObject bg = CardRenderer.CreatePanel(canvas.transform, "Background", Vector2.zero);
            RectTransform bgRect = bg.GetComponent<RectTransform>();
            bgRect.anchorMin = Vector2.zero; bgRect.anchorMax = Vector2.one;
            // Stretches the dark background over the whole canvas so the scene behind is covered.
            bgRect.offsetMin = Vector2.zero; bgRect.offsetMax = Vector2.zero;
            bg.GetComponent<Image>().color = ColorUtil.BgDark;

            GameObject panel = CardRenderer.CreatePanel(bg.transform, "RegisterPanel", new Vector2(420, 560));
            panel.GetComponent<Image>().color = ColorUtil.BgPanel;
            CardRenderer.AddOutline(panel, ColorUtil.BgBorder, 2);
            RectTransform panelRect = panel.GetComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            // Keeps the 420 by 560 form centred at a fixed size.
            panelRect.anchoredPosition = Vector2.zero;

            VerticalLayoutGroup vlg = panel.AddComponent<VerticalLayoutGroup>();
            vlg.childForceExpandWidth = true; vlg.childForceExpandHeight = false;
            vlg.spacing = 10; vlg.padding = new RectOffset(40, 40, 30, 30);
            // Rows fill the panel's width, keep their own heights and are spaced 10 apart inside
            // 40 by 30 padding.
            vlg.childAlignment = TextAnchor.MiddleCenter;

            CardRenderer.AddLayoutElement(
                CardRenderer.CreateText(panel.transform, "Title", "KEEPS", 48, ColorUtil.GoldAccent, TextAnchor.MiddleCenter, FontStyle.Bold),
                -1, 60);
            CardRenderer.AddLayoutElement(
                CardRenderer.CreateText(panel.transform, "Subtitle", "Registration", 16, ColorUtil.TextGray, TextAnchor.MiddleCenter, FontStyle.Normal),
                -1, 24);
            AddSpacer(panel.transform, 12);

            CardRenderer.AddLayoutElement(
                CardRenderer.CreateText(panel.transform, "UserLabel", "Username", 14, ColorUtil.TextLight, TextAnchor.MiddleLeft, FontStyle.Normal),
                -1, 20);
            usernameField = CreateInputField(panel.transform, "UsernameInput", "Username...");

            CardRenderer.AddLayoutElement(
                CardRenderer.CreateText(panel.transform, "DisplayLabel", "Display name", 14, ColorUtil.TextLight, TextAnchor.MiddleLeft, FontStyle.Normal),
                -1, 20);
            displayNameField = CreateInputField(panel.transform, "DisplayNameInput", "Display name...");

            CardRenderer.AddLayoutElement(
                CardRenderer.CreateText(panel.transform, "PassLabel", "Password", 14, ColorUtil.TextLight, TextAnchor.MiddleLeft, FontStyle.Normal),
                -1, 20);
            passwordField = CreateInputField(panel.transform, "PasswordInput", "Password...", isPassword: true);

            CardRenderer.AddLayoutElement(
                CardRenderer.CreateText(panel.transform, "Pass2Label", "Confirm password", 14, ColorUtil.TextLight, TextAnchor.MiddleLeft, FontStyle.Normal),
                -1, 20);
            password2Field = CreateInputField(panel.transform, "Password2Input", "Confirm password...", isPassword: true);

            var errorGo = CardRenderer.CreateText(panel.transform, "ErrorText", "", 13,
                new Color(0.9f, 0.3f, 0.3f), TextAnchor.MiddleCenter, FontStyle.Normal);
            CardRenderer.AddLayoutElement(errorGo, -1, 20);
            // Kept so validation and the request result can write their messages into the same
            // line.
            errorText = errorGo.GetComponent<Text>();
            AddSpacer(panel.transform, 4);

            registerButton = CreateStyledButton(panel.transform, "Register", ColorUtil.AccentGreen, OnRegisterClicked);
            backButton = CreateStyledButton(panel.transform, "Back", new Color(0.3f, 0.3f, 0.3f), OnBackClicked);

            string versionStr = "v?.??";
            TextAsset versionFile = Resources.Load<TextAsset>("version");
            // The version text comes from a text asset named version in Resources, trimmed and
            // prefixed with v; without the asset, the label reads v?.??.
            if (versionFile != null) versionStr = "v" + versionFile.text.Trim();
            CardRenderer.AddLayoutElement(
                CardRenderer.CreateText(panel.transform, "Version", versionStr, 11, ColorUtil.TextGray, TextAnchor.MiddleCenter, FontStyle.Normal),
                -1, 20);
        }

        /// <summary>
        /// Static and internal, so it can build an input field under any parent without an instance
        /// of this screen.
        /// </summary>
        internal static InputField CreateInputField(Transform parent, string name, string placeholder, bool isPassword = false)
        {
            GameObject fieldBg = CardRenderer.CreatePanel(parent, name, new Vector2(0, 40));
            fieldBg.GetComponent<Image>().color = new Color(0.06f, 0.05f, 0.03f);
            CardRenderer.AddOutline(fieldBg, ColorUtil.BgBorder, 1);
            CardRenderer.AddLayoutElement(fieldBg, -1, 40);

            GameObject ph = CardRenderer.CreateText(fieldBg.transform, "Placeholder", placeholder, 14,
                new Color(0.4f, 0.38f, 0.35f), TextAnchor.MiddleLeft, FontStyle.Normal);
            RectTransform phRect = ph.GetComponent<RectTransform>();
            phRect.anchorMin = Vector2.zero; phRect.anchorMax = Vector2.one;
            phRect.offsetMin = new Vector2(10, 0); phRect.offsetMax = new Vector2(-10, 0);
            // Placeholder and text are both stretched over the field with 10-unit side insets, so
            // they overlap exactly.
            ph.GetComponent<Text>().raycastTarget = true;

            GameObject textObj = CardRenderer.CreateText(fieldBg.transform, "Text", "", 14,
                ColorUtil.TextLight, TextAnchor.MiddleLeft, FontStyle.Normal);
            RectTransform tRect = textObj.GetComponent<RectTransform>();
            tRect.anchorMin = Vector2.zero; tRect.anchorMax = Vector2.one;
            tRect.offsetMin = new Vector2(10, 0); tRect.offsetMax = new Vector2(-10, 0);
            textObj.GetComponent<Text>().raycastTarget = true;
            // Rich text is off so characters typed into the field are shown as entered rather than
            // read as markup.
            textObj.GetComponent<Text>().supportRichText = false;

            InputField inputField = fieldBg.AddComponent<InputField>();
            inputField.textComponent = textObj.GetComponent<Text>();
            inputField.placeholder = ph.GetComponent<Text>();
            inputField.caretColor = ColorUtil.GoldAccent;
            inputField.selectionColor = new Color(0.95f, 0.77f, 0.06f, 0.3f);
            // Password fields mask their content with asterisks.
            if (isPassword)
            {
                inputField.contentType = InputField.ContentType.Password;
                inputField.asteriskChar = '*';
            }

            return inputField;
        }

        /// <summary>
        /// Makes a 48-high, full-width button with a centred bold label that ignores raycasts. It
        /// returns the Button so callers can toggle interactable.
        /// </summary>
        internal static Button CreateStyledButton(Transform parent, string label, Color bgColor, UnityEngine.Events.UnityAction onClick)
        {
            GameObject btn = CardRenderer.CreatePanel(parent, $"Btn_{label}", new Vector2(0, 48));
            btn.GetComponent<Image>().color = bgColor;
            CardRenderer.AddLayoutElement(btn, -1, 48);

            GameObject labelObj = CardRenderer.CreateText(btn.transform, "Label", label, 18,
                Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            RectTransform lblRect = labelObj.GetComponent<RectTransform>();
            lblRect.anchorMin = Vector2.zero; lblRect.anchorMax = Vector2.one;
            lblRect.offsetMin = Vector2.zero; lblRect.offsetMax = Vector2.zero;
            labelObj.GetComponent<Text>().raycastTarget = false;

            Button buttonRef = btn.AddComponent<Button>();
            buttonRef.onClick.AddListener(onClick);
            return buttonRef;
        }

        /// <summary>
        /// Inserts an empty object whose layout element height adds a fixed gap in a vertical
        /// layout.
        /// </summary>
        internal static void AddSpacer(Transform parent, float height)
        {
            GameObject spacer = new GameObject("Spacer", typeof(RectTransform));
            spacer.transform.SetParent(parent, false);
            CardRenderer.AddLayoutElement(spacer, -1, height);
        }

        private void OnRegisterClicked()
        {
            // Ignores clicks while a request is still running.
            if (isLoading) return;

            // Username and display name are trimmed, but passwords are taken exactly as typed, so
            // leading or trailing spaces count in both the match check and the request.
            string username = usernameField.text.Trim();
            string displayName = displayNameField.text.Trim();
            string password = passwordField.text;
            string password2 = password2Field.text;

            // Checks run in order and stop at the first failure: a blank username or password
            // first, then a mismatch. A username of only spaces counts as blank after trimming.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                errorText.text = "Enter username and password.";
                return;
            }
            if (password != password2)
            {
                errorText.text = "Passwords do not match.";
                return;
            }
            // An empty display name falls back to the username, so entering player1 with no
            // display name sends player1 for both.
            if (string.IsNullOrEmpty(displayName)) displayName = username;

            // The loading flag and the disabled Register button are set before the coroutine
            // starts and are undone only in OnRegisterResult.
            isLoading = true;
            errorText.text = "Registering...";
            registerButton.interactable = false;

            // Both password entries are passed to the request along with the resolved display
            // name; the result arrives through the callback.
            StartCoroutine(Network.AuthClient.Register(username, password, password2, displayName,
                (success, errorMsg) => OnRegisterResult(success, errorMsg)));
        }

        private void OnRegisterResult(bool success, string error)
        {
            // Restores the form before branching, so a failed attempt can be resubmitted at once.
            isLoading = false;
            registerButton.interactable = true;

            if (success)
            {
                // Close register, start game (will show main menu since logged in)
                Close();
                // Destroy only takes effect at the end of the frame, so this call still runs after
                // Close.
                GameManager.Instance.ShowMainMenu();
            }
            else
            {
                // A null error message falls back to a generic text.
                errorText.text = error ?? "Registration failed.";
            }
        }

        private void OnBackClicked()
        {
            // Go back to login
            Close();
            // The login screen is attached to the GameManager's object as a new component, while
            // this one is destroyed.
            GameManager.Instance.gameObject.AddComponent<LoginUI>();
        }

        private void Close()
        {
            // Removes the canvas, and with it the whole form, if it exists, then removes this
            // component itself.
            if (canvas != null) Destroy(canvas.gameObject);
            Destroy(this);
        }
    }
}
