/*
 * Builds a login screen entirely in code when the component starts, then handles its two buttons.
 * A login click checks both fields, sets isLoading and disables the Login button, then runs
 * AuthClient.Login as a coroutine on this component. The coroutine's callback goes to
 * OnLoginResult, which re-enables the button and either closes the screen and asks GameManager for
 * the main menu or shows the error. A register click closes the screen and adds RegisterUI to
 * GameManager's object. Close tears down both the separate canvas object and this component, so
 * nothing of the screen is left behind.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MelraVex.UI
{
    /// <summary>
    /// Login screen.
    /// Signs in with username and password, or opens the registration screen.
    /// </summary>
    public class LoginUI : MonoBehaviour
    {
        /// <summary>
        /// Root of the whole screen, created by BuildUI as its own GameObject rather than under
        /// this component's object, which is why Close destroys it separately.
        /// </summary>
        private Canvas canvas;
        /// <summary>
        /// The widget fields are assigned only in BuildUI, and the click handlers read them, so the
        /// handlers rely on BuildUI having run first.
        /// </summary>
        private InputField usernameField;
        private InputField passwordField;
        private Text errorText;
        private Button loginButton;
        /// <summary>
        /// Blocks a second login request while one is still running; it is cleared only when the
        /// result arrives.
        /// </summary>
        private bool isLoading = false;

        /// <summary>
        /// The widgets are created in Start, so the buttons that call the handlers cannot exist
        /// before these fields are set.
        /// </summary>
        private void Start()
        {
            BuildUI();
        }

        private void BuildUI()
        {
            GameObject canvasObj = new GameObject("LoginCanvas");
            canvas = canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The same order as the registration screen; at 10 or more CleanupUI removes it.
            canvas.sortingOrder = 20;

            // Scaling with screen size at a 0.5 match weights width and height equally: at
            // 3840x2160 both ratios are 2, so the 420x440 panel covers 840x880 pixels.
            var scaler = canvasObj.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            // Without a raycaster on the canvas, the buttons and input fields would receive no
            // pointer clicks.
            canvasObj.AddComponent<GraphicRaycaster>();

            // An EventSystem is created only when none is found, so one left by another screen is
            // reused and no second one is added.
            if (FindObjectOfType<UnityEngine.EventSystems.EventSystem>() == null)
            {
                var esObj = new GameObject("EventSystem");
                esObj.AddComponent<UnityEngine.EventSystems.EventSystem>();
                esObj.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
            }

            // Background
            GameObject bg = CardRenderer.CreatePanel(canvas.transform, "Background", Vector2.zero);
            // Anchoring to both corners with zero offsets stretches the background over the full
            // canvas, whatever size CreatePanel was given.
            RectTransform bgRect = bg.GetComponent<RectTransform>();
            bgRect.anchorMin = Vector2.zero; bgRect.anchorMax = Vector2.one;
            bgRect.offsetMin = Vector2.zero; bgRect.offsetMax = Vector2.zero;
            bg.GetComponent<Image>().color = ColorUtil.BgDark;

            GameObject panel = CardRenderer.CreatePanel(bg.transform, "LoginPanel", new Vector2(420, 440));
            panel.GetComponent<Image>().color = ColorUtil.BgPanel;
            CardRenderer.AddOutline(panel, ColorUtil.BgBorder, 2);
            RectTransform panelRect = panel.GetComponent<RectTransform>();
            // Centre anchors, a centre pivot and a zero position keep the panel in the middle at
            // any screen size.
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            panelRect.anchoredPosition = Vector2.zero;

            // Children are stacked in the order they are created, so the order of the calls below
            // is the order on screen; each row spans the panel width less 40 units of padding on
            // each side, 340 of 420.
            VerticalLayoutGroup vlg = panel.AddComponent<VerticalLayoutGroup>();
            vlg.childForceExpandWidth = true; vlg.childForceExpandHeight = false;
            vlg.spacing = 10; vlg.padding = new RectOffset(40, 40, 30, 30);
            vlg.childAlignment = TextAnchor.MiddleCenter;

            CardRenderer.AddLayoutElement(
                CardRenderer.CreateText(panel.transform, "Title", "KEEPS", 48, ColorUtil.GoldAccent, TextAnchor.MiddleCenter, FontStyle.Bold),
                -1, 60);
            CardRenderer.AddLayoutElement(
                CardRenderer.CreateText(panel.transform, "Subtitle", "Login", 16, ColorUtil.TextGray, TextAnchor.MiddleCenter, FontStyle.Normal),
                -1, 24);
            RegisterUI.AddSpacer(panel.transform, 12);

            CardRenderer.AddLayoutElement(
                CardRenderer.CreateText(panel.transform, "UserLabel", "Username", 14, ColorUtil.TextLight, TextAnchor.MiddleLeft, FontStyle.Normal),
                -1, 20);
            usernameField = RegisterUI.CreateInputField(panel.transform, "UsernameInput", "Username...");

            CardRenderer.AddLayoutElement(
                CardRenderer.CreateText(panel.transform, "PassLabel", "Password", 14, ColorUtil.TextLight, TextAnchor.MiddleLeft, FontStyle.Normal),
                -1, 20);
            passwordField = RegisterUI.CreateInputField(panel.transform, "PasswordInput", "Password...", isPassword: true);

            // The error line starts empty and is kept as a Text reference so both handlers can
            // write status and error messages into it.
            var errorGo = CardRenderer.CreateText(panel.transform, "ErrorText", "", 13,
                new Color(0.9f, 0.3f, 0.3f), TextAnchor.MiddleCenter, FontStyle.Normal);
            CardRenderer.AddLayoutElement(errorGo, -1, 20);
            errorText = errorGo.GetComponent<Text>();
            RegisterUI.AddSpacer(panel.transform, 4);

            // Only the Login button is stored, because it is the one disabled while a request is
            // running.
            loginButton = RegisterUI.CreateStyledButton(panel.transform, "Login", ColorUtil.AccentGreen, OnLoginClicked);
            RegisterUI.CreateStyledButton(panel.transform, "Register", new Color(0.3f, 0.3f, 0.3f), OnRegisterClicked);

            // The version comes from a text resource named version, trimmed so a trailing line
            // break does not show; a file holding "1.04" followed by a newline displays v1.04, and
            // a missing file leaves the placeholder.
            string versionStr = "v?.??";
            TextAsset versionFile = Resources.Load<TextAsset>("version");
            if (versionFile != null) versionStr = "v" + versionFile.text.Trim();
            CardRenderer.AddLayoutElement(
                CardRenderer.CreateText(panel.transform, "Version", versionStr, 11, ColorUtil.TextGray, TextAnchor.MiddleCenter, FontStyle.Normal),
                -1, 20);
        }

        private void OnLoginClicked()
        {
            // Repeated clicks while a request is running are ignored, so at most one login
            // coroutine runs at a time.
            if (isLoading) return;

            // The username is trimmed as on the registration screen; the password is sent as typed.
            string username = usernameField.text.Trim();
            string password = passwordField.text;

            // A username of only spaces is empty after trimming and is rejected here, while a
            // password of spaces passes because it is not trimmed.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                errorText.text = "Enter username and password.";
                return;
            }

            isLoading = true;
            errorText.text = "Logging in...";
            // The button stays disabled until OnLoginResult runs, on success or failure alike.
            loginButton.interactable = false;

            StartCoroutine(Network.AuthClient.Login(username, password,
                (success, errorMsg) => OnLoginResult(success, errorMsg)));
        }

        private void OnLoginResult(bool success, string error)
        {
            // The state is reset before branching, so a failed login leaves the screen ready for
            // another try.
            isLoading = false;
            loginButton.interactable = true;

            if (success)
            {
                // AuthClient has filled NetworkConfig with the session before this runs.
                Close();
                GameManager.Instance.ShowMainMenu();
            }
            else
            {
                // A failure that comes back without a message falls back to a generic text.
                errorText.text = error ?? "Login failed.";
            }
        }

        private void OnRegisterClicked()
        {
            // Closing first removes this screen's canvas before the registration screen builds its
            // own.
            Close();
            // The registration screen is added to the GameManager's object because this component
            // and its canvas are destroyed by Close; its Back button returns here the same way.
            GameManager.Instance.gameObject.AddComponent<RegisterUI>();
        }

        private void Close()
        {
            // The null check covers a call to Close before BuildUI has created the canvas.
            if (canvas != null) Destroy(canvas.gameObject);
            // Only this component is destroyed, not the GameObject that hosts it.
            Destroy(this);
        }
    }
}
