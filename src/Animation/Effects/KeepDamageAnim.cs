/*
 * Plays the effects for a keep being hit, destroyed or activated, each placed at
 * PositionTracker.GetKeepPos for the event's player and lane. A hit and a destruction both shake
 * the canvas returned by FindBoardCanvas and flash the screen red. A hit fires its effects without
 * waiting and then holds for 0.5 s, while a destruction waits through a timed sequence that ends
 * in a banner text. A missing overlay or tracker ends each coroutine early; a missing particle
 * manager or damage-number component only drops those effects.
 */
using System.Collections;
using UnityEngine;

namespace MelraVex.Animation.Effects
{
    public class KeepDamageAnim : MonoBehaviour
    {
        public IEnumerator Play(GameEvent evt)
        {
            var overlay = AnimationOverlay.Instance;
            var tracker = PositionTracker.Instance;
            var particles = UIParticleManager.Instance;
            // The floating number needs a DamageNumberAnim on this same GameObject. Without one,
            // the hit plays with no number.
            var damageNum = GetComponent<DamageNumberAnim>();
            if (overlay == null || tracker == null) yield break;

            int pn = evt.playerNum;
            int lane = evt.lane;
            int dmg = evt.damageAmount;
            Vector3 keepPos = tracker.GetKeepPos(pn, lane);

            var boardCanvas = FindBoardCanvas();
            if (boardCanvas != null)
                KeepsTween.Fire(KeepsTween.Shake(boardCanvas, 8f, 0.4f));

            if (particles != null)
            {
                Vector2 overlayPos = overlay.WorldToOverlay(keepPos);
                particles.EmitImpact(overlayPos, new Color(1f, 0.3f, 0.2f), 15);
            }

            var flash = overlay.CreateFullScreenOverlay(new Color(1f, 0f, 0f, 0.2f));
            var flashCg = flash.GetComponent<CanvasGroup>();
            // The flash fade is fired, not awaited. The flash is destroyed 0.5 s later, just after
            // its 0.4 s fade ends.
            KeepsTween.Fire(KeepsTween.FadeTo(flashCg, 0f, 0.4f));
            StartCoroutine(DestroyAfterDelay(flash, 0.5f));

            if (damageNum != null)
                damageNum.Spawn(keepPos + Vector3.up * 20f, dmg, DamageNumberType.Damage);

            // Gives the coroutine a fixed 0.5 s length, since the shake, flash and number above
            // run on their own.
            yield return KeepsTween.Run(KeepsTween.Wait(0.5f));
        }

        public IEnumerator PlayDestruction(GameEvent evt)
        {
            var overlay = AnimationOverlay.Instance;
            var tracker = PositionTracker.Instance;
            var particles = UIParticleManager.Instance;
            if (overlay == null || tracker == null) yield break;

            int pn = evt.playerNum;
            int lane = evt.lane;
            Vector3 keepPos = tracker.GetKeepPos(pn, lane);

            var boardCanvas = FindBoardCanvas();
            // A stronger and longer shake than a hit: 15 over 0.6 s, against 8 over 0.4 s.
            if (boardCanvas != null)
                KeepsTween.Fire(KeepsTween.Shake(boardCanvas, 15f, 0.6f));

            // This 0.35-alpha flash stays at full strength until the final fade, which comes after
            // about 1.35 s of nominal waits and tweens.
            var flash = overlay.CreateFullScreenOverlay(new Color(1f, 0f, 0f, 0.35f));
            var flashCg = flash.GetComponent<CanvasGroup>();

            if (particles != null)
            {
                Vector2 overlayPos = overlay.WorldToOverlay(keepPos);
                particles.EmitShatter(overlayPos, new Vector2(200, 55), new Color(0.6f, 0.2f, 0.1f), 30);
                particles.EmitImpact(overlayPos, Color.red, 20);
            }

            yield return KeepsTween.Run(KeepsTween.Wait(0.3f));

            var destroyText = overlay.CreateEffectText("ZERSTOERT", 36, new Color(1f, 0.2f, 0.1f), FontStyle.Bold);
            var textRt = destroyText.GetComponent<RectTransform>();
            textRt.position = keepPos;
            textRt.sizeDelta = new Vector2(300, 60);
            // The banner starts at 0.3 scale, overshoots to 1.2 and settles at 1, then is held for
            // 0.6 s.
            textRt.localScale = Vector3.one * 0.3f;
            var textCg = destroyText.GetComponent<CanvasGroup>();

            yield return KeepsTween.Run(KeepsTween.Sequence(
                KeepsTween.ScaleTo(textRt, 1.2f, 0.3f, KeepsTween.EaseOutExpo),
                KeepsTween.ScaleTo(textRt, 1f, 0.15f, KeepsTween.EaseInOut)
            ));

            yield return KeepsTween.Run(KeepsTween.Wait(0.6f));
            yield return KeepsTween.Run(KeepsTween.Parallel(
                KeepsTween.FadeTo(flashCg, 0f, 0.4f),
                KeepsTween.FadeTo(textCg, 0f, 0.4f)
            ));

            overlay.DestroyTemp(flash);
            overlay.DestroyTemp(destroyText);
        }

        public IEnumerator PlayActivation(GameEvent evt)
        {
            var overlay = AnimationOverlay.Instance;
            var tracker = PositionTracker.Instance;
            var particles = UIParticleManager.Instance;
            if (overlay == null || tracker == null) yield break;

            Vector3 keepPos = tracker.GetKeepPos(evt.playerNum, evt.lane);
            if (particles != null)
            {
                Vector2 overlayPos = overlay.WorldToOverlay(keepPos);
                particles.EmitBurst(overlayPos, ColorUtil.GoldAccent, 20);
            }

            // Activation is milder: a GoldAccent burst and a 0.1-alpha flash that fades over 0.4
            // s.
            var flash = overlay.CreateFullScreenOverlay(new Color(1f, 0.84f, 0f, 0.1f));
            var cg = flash.GetComponent<CanvasGroup>();
            yield return KeepsTween.Run(KeepsTween.FadeTo(cg, 0f, 0.4f));
            overlay.DestroyTemp(flash);
        }

        /// <summary>
        /// Returns the first Canvas with sortingOrder 0, or null, in which case the shake is
        /// skipped. The whole scene is searched on every call. If several canvases match,
        /// FindObjectsOfType does not define which one comes first.
        /// </summary>
        private RectTransform FindBoardCanvas()
        {
            var canvases = FindObjectsOfType<Canvas>();
            foreach (var c in canvases)
            {
                if (c.sortingOrder == 0) return c.GetComponent<RectTransform>();
            }
            return null;
        }

        private IEnumerator DestroyAfterDelay(GameObject go, float delay)
        {
            yield return new WaitForSeconds(delay);
            // Destroy is skipped if the object is already gone, since Unity's null check is true
            // for destroyed objects.
            if (go != null) Destroy(go);
        }
    }
}
