/*
 * Shows floating combat numbers. Spawn starts a coroutine that does not block the caller; it
 * creates a text on the AnimationOverlay, pops it in, drifts it upward, fades it out and destroys
 * it. The number type picks the color and the sign.
 */
using System.Collections;
using UnityEngine;

namespace MelraVex.Animation.Effects
{
    public enum DamageNumberType { Damage, Heal, Buff }

    public class DamageNumberAnim : MonoBehaviour
    {
        private static readonly Color DamageColor = new Color(1f, 0.27f, 0.27f);
        private static readonly Color HealColor = new Color(0.18f, 0.8f, 0.44f);
        private static readonly Color BuffColor = new Color(1f, 0.84f, 0f);

        public IEnumerator Play(GameEvent evt)
        {
            yield break;
        }

        public void Spawn(Vector3 worldPos, int amount, DamageNumberType type)
        {
            StartCoroutine(SpawnCoroutine(worldPos, amount, type));
        }

        private IEnumerator SpawnCoroutine(Vector3 worldPos, int amount, DamageNumberType type)
        {
            var overlay = AnimationOverlay.Instance;
            if (overlay == null) yield break;

            Color color;
            string prefix;
            // Heal and Buff show a plus sign, and Damage, the default case, shows a minus. A Buff
            // also appends a sword symbol, so an amount of 3 gives "+3 ⚔".
            switch (type)
            {
                case DamageNumberType.Heal: color = HealColor; prefix = "+"; break;
                case DamageNumberType.Buff: color = BuffColor; prefix = "+"; break;
                default: color = DamageColor; prefix = "-"; break;
            }
            string text = type == DamageNumberType.Buff ? $"{prefix}{amount} ⚔" : $"{prefix}{amount}";

            var textGo = overlay.CreateEffectText(text, 32, color, FontStyle.Bold);
            var rt = textGo.GetComponent<RectTransform>();
            rt.position = worldPos;
            rt.sizeDelta = new Vector2(120, 50);
            var cg = textGo.GetComponent<CanvasGroup>();
            if (cg == null) cg = textGo.AddComponent<CanvasGroup>();
            rt.localScale = Vector3.one * 0.5f;

            // startPos is read after the world position is set, so the upward drift starts from
            // where the number was placed.
            Vector2 startPos = rt.anchoredPosition;
            // The duration is scaled by KeepsTween.GlobalSpeed: 0.8 s at speed 1, 0.4 s at speed
            // 2.
            float duration = 0.8f / KeepsTween.GlobalSpeed;
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / duration;
                float scale;
                // In the first 30% of the time the text pops from 0.5 to 1.3, then settles to 1.
                // It rises 60 units linearly and fades only in the last 40%. For example, at t =
                // 0.8 the scale is about 1.09, the text is 48 units up and alpha is 0.5.
                if (t < 0.3f) scale = Mathf.Lerp(0.5f, 1.3f, t / 0.3f);
                else scale = Mathf.Lerp(1.3f, 1f, (t - 0.3f) / 0.7f);
                rt.localScale = Vector3.one * scale;
                rt.anchoredPosition = startPos + Vector2.up * (60f * t);
                cg.alpha = t > 0.6f ? Mathf.Lerp(1f, 0f, (t - 0.6f) / 0.4f) : 1f;
                yield return null;
            }

            overlay.DestroyTemp(textGo);
        }
    }
}
