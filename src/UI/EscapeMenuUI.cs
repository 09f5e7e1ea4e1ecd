/*
 * Creates a hidden pause overlay when the component starts and toggles it with the Escape key,
 * offering Resume, Main Menu, Logout and Quit. Open and Close are the only methods that change the
 * panel's visibility, and they keep isOpen in step with it. The overlay's canvas is a separate
 * root object, so OnDestroy removes it together with this component.
 */
using UnityEngine;
using UnityEngine.UI;
using MelraVex.Network;

namespace MelraVex.UI
{
    public class EscapeMenuUI : MonoBehaviour
    {
        private Canvas canvas;
        private GameObject panel;
        /// <summary>
        /// Mirrors panel.activeSelf; only Open and Close change it.
        /// </summary>
        private bool isOpen;

        void Start()
        {
            BuildUI();
            // BuildUI must run first because it creates panel.
            panel.SetActive(false);
            isOpen = false;
        }

        void Update()
        {
            // Each press flips the state, so a second Escape hides the menu again.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (isOpen) Close();
                else Open();
            }
        }

        private void Open()
        {
            panel.SetActive(true);
            isOpen = true;
        }

        private void Close()
        {
            panel.SetActive(false);
            isOpen = false;
        }

        private void BuildUI()
        {
            GameObject canvasGO = new GameObject("EscapeMenuCanvas");
            canvas = canvasGO.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 200;

            CanvasScaler scaler = canvasGO.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            canvasGO.AddComponent<GraphicRaycaster>();

            // A plain container stretched over the whole screen; hiding it hides the overlay and
            // dialog together while the canvas itself stays.
            panel = new GameObject("EscPanel", typeof(RectTransform));
            panel.transform.SetParent(canvas.transform, false);
            RectTransform panelRt = panel.GetComponent<RectTransform>();
            panelRt.anchorMin = Vector2.zero;
            panelRt.anchorMax = Vector2.one;
            panelRt.offsetMin = Vector2.zero;
            panelRt.offsetMax = Vector2.zero;

            // Dim overlay
            GameObject overlay = CardRenderer.CreatePanel(panel.transform, "Overlay", Vector2.zero);
            overlay.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.75f);
            RectTransform ovRt = overlay.GetComponent<RectTransform>();
            ovRt.anchorMin = Vector2.zero;
            ovRt.anchorMax = Vector2.one;
            ovRt.offsetMin = Vector2.zero;
            ovRt.offsetMax = Vector2.zero;
            // Clicking the dim area outside the dialog closes the menu. The dialog is created
            // after the overlay, so it draws above it and receives the clicks aimed at it.
            overlay.AddComponent<Button>().onClick.AddListener(Close);

            // Dialog
            GameObject dialog = CardRenderer.CreatePanel(panel.transform, "Dialog", new Vector2(320, 340));
            dialog.GetComponent<Image>().color = ColorUtil.BgPanel;
            CardRenderer.AddOutline(dialog, ColorUtil.GoldAccent, 2f);
            RectTransform dRt = dialog.GetComponent<RectTransform>();
            dRt.anchorMin = new Vector2(0.5f, 0.5f);
            dRt.anchorMax = new Vector2(0.5f, 0.5f);
            dRt.pivot = new Vector2(0.5f, 0.5f);
            dRt.anchoredPosition = Vector2.zero;

            VerticalLayoutGroup layout = dialog.AddComponent<VerticalLayoutGroup>();
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            layout.spacing = 12;
            layout.padding = new RectOffset(30, 30, 30, 30);
            layout.childAlignment = TextAnchor.MiddleCenter;

            // Title
            GameObject title = CardRenderer.CreateText(dialog.transform, "Title", "Pause",
                28, ColorUtil.GoldAccent, TextAnchor.MiddleCenter, FontStyle.Bold);
            CardRenderer.AddLayoutElement(title, -1, 40);

            // Spacer
            GameObject spacer = new GameObject("Spacer", typeof(RectTransform));
            spacer.transform.SetParent(dialog.transform, false);
            CardRenderer.AddLayoutElement(spacer, -1, 12);

            // Resume button
            CreateButton(dialog.transform, "Resume", ColorUtil.AccentGreen, () => Close());

            // Main Menu button
            CreateButton(dialog.transform, "Main Menu", new Color(0.55f, 0.35f, 0.1f), () =>
            {
                // Closing first hides the pause panel before the main menu is shown.
                Close();
                GameManager.Instance.ShowMainMenu();
            });

            // Logout button
            CreateButton(dialog.transform, "Logout", new Color(0.3f, 0.3f, 0.3f), () =>
            {
                Close();
                // Stored network settings are cleared before the login screen is shown.
                NetworkConfig.Clear();
                GameManager.Instance.ShowLogin();
            });

            // Quit Game button
            CreateButton(dialog.transform, "Quit Game", new Color(0.6f, 0.15f, 0.15f), () =>
            {
                // This action does not call Close, and Application.Quit has no effect inside the
                // Unity editor.
                Application.Quit();
            });
        }

        private void CreateButton(Transform parent, string label, Color bgColor, System.Action onClick)
        {
            GameObject btn = CardRenderer.CreatePanel(parent, "Btn_" + label, new Vector2(0, 44));
            btn.GetComponent<Image>().color = bgColor;
            CardRenderer.AddLayoutElement(btn, -1, 44);

            GameObject lbl = CardRenderer.CreateText(btn.transform, "Label", label,
                16, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            RectTransform lblRt = lbl.GetComponent<RectTransform>();
            lblRt.anchorMin = Vector2.zero;
            lblRt.anchorMax = Vector2.one;
            lblRt.offsetMin = Vector2.zero;
            lblRt.offsetMax = Vector2.zero;
            lbl.GetComponent<Text>().raycastTarget = false;

            // The null-conditional invoke means a null action gives a button that does nothing
            // when clicked.
            btn.AddComponent<Button>().onClick.AddListener(() => onClick?.Invoke());
        }

        void OnDestroy()
        {
            // The canvas is not a child of this GameObject, so without this it would outlive the
            // component.
            if (canvas != null) Destroy(canvas.gameObject);
        }
    }
}
