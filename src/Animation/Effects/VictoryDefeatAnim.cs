/*
 * Plays the end-of-game screen. A full-screen dark layer fades in, a large "Player N wins!"
 * headline pops in with a slight overshoot, and a subtitle fades in below it. Particles celebrate,
 * and after a 2.5 s hold everything fades out together and is destroyed. Each step is yielded, so
 * the caller waits for the whole sequence.
 */
using System.Collections;
using UnityEngine;

namespace MelraVex.Animation.Effects
{
    public class VictoryDefeatAnim : MonoBehaviour
    {
        public IEnumerator Play(GameEvent evt)
        {
            var overlay = AnimationOverlay.Instance;
            var particles = UIParticleManager.Instance;
            if (overlay == null) yield break;

            int winner = evt.winner;
            bool isVictory = true;

            Color darkColor = isVictory ? new Color(0.05f, 0.03f, 0, 0.85f) : new Color(0.1f, 0, 0, 0.85f);
            // Created with the dark colour's alpha; the fade is driven through the CanvasGroup.
            var darkOverlay = overlay.CreateFullScreenOverlay(darkColor);
            var darkCG = darkOverlay.GetComponent<CanvasGroup>();
            // Alpha is set to zero before the first frame, so the layer fades in from nothing
            // instead of flashing.
            darkCG.alpha = 0f;
            yield return KeepsTween.Run(KeepsTween.FadeTo(darkCG, 1f, 0.5f));

            string winText = $"Player {winner} wins!";
            Color textColor = isVictory ? ColorUtil.GoldAccent : new Color(1f, 0.2f, 0.1f);

            var mainTextGo = overlay.CreateEffectText(winText, 48, textColor, FontStyle.Bold);
            var mainRT = mainTextGo.GetComponent<RectTransform>();
            // Anchors at 55% height put the headline just above centre; the subtitle below uses
            // 45%.
            mainRT.anchorMin = new Vector2(0.5f, 0.55f);
            mainRT.anchorMax = new Vector2(0.5f, 0.55f);
            mainRT.pivot = new Vector2(0.5f, 0.5f);
            mainRT.anchoredPosition = Vector2.zero;
            mainRT.sizeDelta = new Vector2(600, 80);
            var mainCG = mainTextGo.GetComponent<CanvasGroup>();
            mainCG.alpha = 0f;
            mainRT.localScale = Vector3.one * 0.3f;

            // Scaling runs for 0.4 s against a 0.3 s fade and grows the headline from 0.3 to 1.1;
            // the next step settles it back to 1.
            yield return KeepsTween.Run(KeepsTween.Parallel(
                KeepsTween.FadeTo(mainCG, 1f, 0.3f),
                KeepsTween.ScaleTo(mainRT, 1.1f, 0.4f, KeepsTween.EaseOutExpo)
            ));

            yield return KeepsTween.Run(KeepsTween.ScaleTo(mainRT, 1f, 0.2f, KeepsTween.EaseInOut));

            string subText = "2 Keeps zerstoert";
            var subTextGo = overlay.CreateEffectText(subText, 20,
                new Color(textColor.r, textColor.g, textColor.b, 0.7f), FontStyle.Bold);
            var subRT = subTextGo.GetComponent<RectTransform>();
            subRT.anchorMin = new Vector2(0.5f, 0.45f);
            subRT.anchorMax = new Vector2(0.5f, 0.45f);
            subRT.pivot = new Vector2(0.5f, 0.5f);
            subRT.anchoredPosition = Vector2.zero;
            subRT.sizeDelta = new Vector2(400, 40);
            var subCG = subTextGo.GetComponent<CanvasGroup>();
            subCG.alpha = 0f;
            yield return KeepsTween.Run(KeepsTween.FadeTo(subCG, 1f, 0.4f));

            if (particles != null)
            {
                particles.EmitVictory(Vector2.zero, new Vector2(800, 600));
                particles.EmitBurst(Vector2.zero, ColorUtil.GoldAccent, 50);
            }

            yield return KeepsTween.Run(KeepsTween.Wait(2.5f));

            // All three layers fade in parallel, so the screen clears in one 0.5 s step before the
            // objects are destroyed.
            yield return KeepsTween.Run(KeepsTween.Parallel(
                KeepsTween.FadeTo(darkCG, 0f, 0.5f),
                KeepsTween.FadeTo(mainCG, 0f, 0.5f),
                KeepsTween.FadeTo(subCG, 0f, 0.5f)
            ));

            overlay.DestroyTemp(darkOverlay);
            overlay.DestroyTemp(mainTextGo);
            overlay.DestroyTemp(subTextGo);
        }
    }
}
