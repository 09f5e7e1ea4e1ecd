/*
 * Plays the effect for converting mana from one card colour to another, as a coroutine drawn
 * around the overlay origin. Two orbs in the source colour drift apart and fade. Then one orb in
 * the target colour pops in, gives off sparks and shrinks away. Each object it creates is passed
 * to the overlay's DestroyTemp before it ends.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MelraVex.Animation.Effects
{
    public class ManaConvertAnim : MonoBehaviour
    {
        public IEnumerator Play(GameEvent evt)
        {
            var overlay = AnimationOverlay.Instance;
            var particles = UIParticleManager.Instance;
            // Without the overlay nothing can be drawn, so the coroutine ends at once; the
            // particle manager is optional and only checked just before use.
            if (overlay == null) yield break;

            Color fromColor = ColorUtil.CardColors[evt.fromColor];
            Color toColor = ColorUtil.CardColors[evt.toColor];
            Vector2 center = Vector2.zero;

            var tempOrbs = new List<GameObject>();
            for (int i = 0; i < 2; i++)
            {
                var orb = overlay.CreateEffectPanel($"ManaOrb_{i}", new Vector2(16, 16), fromColor);
                var orbRT = orb.GetComponent<RectTransform>();
                orbRT.anchoredPosition = center + new Vector2(-20 + i * 40, 30);
                var orbCG = orb.GetComponent<CanvasGroup>();
                tempOrbs.Add(orb);

                // Orb 0 starts at (-20, 30) and moves to (-30, -20), and orb 1 moves from (20, 30)
                // to (30, -20), so the pair spreads a little as it falls.
                float xOffset = i == 0 ? -30 : 30;
                KeepsTween.Fire(KeepsTween.Parallel(
                    KeepsTween.MoveTo(orbRT, center + new Vector2(xOffset, -20), 0.30f, KeepsTween.EaseOut),
                    KeepsTween.FadeTo(orbCG, 0f, 0.30f)
                ));
            }

            // The orb tweens above are fired without being yielded, so they run at the same time;
            // this 0.35 s wait, slightly longer than their 0.30 s, lets them finish before the
            // orbs are destroyed.
            yield return KeepsTween.Run(KeepsTween.Wait(0.35f));

            foreach (var orb in tempOrbs) overlay.DestroyTemp(orb);

            var result = overlay.CreateEffectPanel("ManaResult", new Vector2(20, 20), toColor);
            var resultRT = result.GetComponent<RectTransform>();
            resultRT.anchoredPosition = center;
            resultRT.localScale = Vector3.zero;
            var resultCG = result.GetComponent<CanvasGroup>();

            yield return KeepsTween.Run(KeepsTween.ScaleTo(resultRT, 1.5f, 0.25f, KeepsTween.EaseOut));
            if (particles != null)
                particles.EmitSparks(center, toColor, 10);

            yield return KeepsTween.Run(KeepsTween.Parallel(
                KeepsTween.ScaleTo(resultRT, 0f, 0.15f, KeepsTween.EaseIn),
                KeepsTween.FadeTo(resultCG, 0f, 0.15f)
            ));

            overlay.DestroyTemp(result);
        }
    }
}
