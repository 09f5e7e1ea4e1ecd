/*
 * Builds the main menu in code when the component starts: a centred panel with the title, a line
 * naming the signed-in user, and three buttons. Each button's handler first calls Close and then
 * one of GameManager's ShowLobby, ShowDeckSelection or ShowDeckBuilder. The name is read from
 * NetworkConfig once, while the menu is built, so it depends on login having filled those values
 * first. The canvas is a separate root object that Close destroys together with this component.
 */
using UnityEngine;
using UnityEngine.UI;
using MelraVex.Network;

namespace MelraVex.UI
{
    /// <summary>
    /// Main menu shown after login. Each button closes it and hands over to a GameManager Show
    /// method.
    /// </summary>
    public class MainMenuUI : MonoBehaviour
    {
        /// <summary>
        /// Set in BuildUI and used only by Close to remove the whole menu.
        /// </summary>
        private Canvas canvas;

        private void Start()
        {
            BuildUI();
        }

        private void BuildUI()
        {
            GameObject canvasObj = new GameObject("MainMenuCanvas");
            canvas = canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // At 10 or more CleanupUI treats it as an overlay and removes it.
            canvas.sortingOrder = 10;

            var scaler = canvasObj.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            canvasObj.AddComponent<GraphicRaycaster>();

            // An EventSystem is made only when none exists, so one left by the login screen is
            // reused rather than duplicated.
            if (FindObjectOfType<UnityEngine.EventSystems.EventSystem>() == null)
            {
                var esObj = new GameObject("EventSystem");
                esObj.AddComponent<UnityEngine.EventSystems.EventSystem>();
                esObj.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
            }

            // Background
            GameObject bg = CardRenderer.CreatePanel(canvas.transform, "Background", Vector2.zero);
            // Stretching to both corners with zero offsets makes the background cover the whole
            // canvas.
            RectTransform bgRect = bg.GetComponent<RectTransform>();
            bgRect.anchorMin = Vector2.zero; bgRect.anchorMax = Vector2.one;
            bgRect.offsetMin = Vector2.zero; bgRect.offsetMax = Vector2.zero;
            bg.GetComponent<Image>().color = ColorUtil.BgDark;

            GameObject panel = CardRenderer.CreatePanel(bg.transform, "MainMenuPanel", new Vector2(420, 400));
            panel.GetComponent<Image>().color = ColorUtil.BgPanel;
            CardRenderer.AddOutline(panel, ColorUtil.BgBorder, 2f);
            // Centre anchors, a centre pivot and a zero position keep the 420x400 panel centred at
            // any resolution.
            RectTransform panelRect = panel.GetComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            panelRect.anchoredPosition = Vector2.zero;

            // Rows appear in creation order; with 12 units of spacing and 40 units of side
            // padding, each button spans 340 of the panel's 420 units.
            VerticalLayoutGroup vlg = panel.AddComponent<VerticalLayoutGroup>();
            vlg.childForceExpandWidth = true; vlg.childForceExpandHeight = false;
            vlg.spacing = 12; vlg.padding = new RectOffset(40, 40, 30, 30);
            vlg.childAlignment = TextAnchor.MiddleCenter;

            CardRenderer.AddLayoutElement(
                CardRenderer.CreateText(panel.transform, "Title", "KEEPS", 48, ColorUtil.GoldAccent, TextAnchor.MiddleCenter, FontStyle.Bold),
                -1, 60);
            // The same line as the lobby shows; the username stands in when no display name came
            // back.
            CardRenderer.AddLayoutElement(
                CardRenderer.CreateText(panel.transform, "Welcome", $"Eingeloggt als: {NetworkConfig.DisplayName ?? NetworkConfig.Username}",
                    14, ColorUtil.TextGray, TextAnchor.MiddleCenter, FontStyle.Normal),
                -1, 22);
            RegisterUI.AddSpacer(panel.transform, 12);

            // Close runs before the Show call; because Destroy is deferred to the end of the
            // frame, the rest of the lambda still runs.
            RegisterUI.CreateStyledButton(panel.transform, "Online Lobby", ColorUtil.AccentGreen, () => { Close(); GameManager.Instance.ShowLobby(); });
            RegisterUI.CreateStyledButton(panel.transform, "Testmodus", new Color(0.55f, 0.35f, 0.1f), () => { Close(); GameManager.Instance.ShowDeckSelection(); });
            RegisterUI.CreateStyledButton(panel.transform, "Deck Builder", new Color(0.3f, 0.3f, 0.3f), () => { Close(); GameManager.Instance.ShowDeckBuilder(); });
        }

        private void Close()
        {
            // The canvas is a separate root object, so it is destroyed on its own.
            if (canvas != null) Destroy(canvas.gameObject);
            // Only the component is removed, not the GameObject it sits on.
            Destroy(this);
        }
    }
}
