/*
 * Runs UI animations as coroutines on one lazily created host object. Each tween reads its
 * starting value, advances elapsed time by Time.deltaTime every frame, maps the clamped progress
 * through an AnimationCurve and writes the interpolated value, then snaps to the exact target.
 * Durations pass through AdjustDuration, so the static GlobalSpeed scales every timed routine,
 * including Wait. Tweens are plain IEnumerators that do nothing until they are started; Sequence,
 * Parallel, Run and Fire start them on the shared Instance, which is also what StopAll halts.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace MelraVex.Animation
{
    /// <summary>
    /// Lightweight tween/coroutine animation framework with timing curves.
    /// No DOTween dependency -- all animations use Unity coroutines.
    /// </summary>
    public class KeepsTween : MonoBehaviour
    {
        /// <summary>
        /// Backing field for the singleton; it stays null until Instance is first read.
        /// </summary>
        private static KeepsTween _instance;
        public static KeepsTween Instance
        {
            get
            {
                // Unity's overloaded null test also treats a destroyed host as missing, so reading
                // Instance after the host was destroyed builds a fresh one.
                if (_instance == null)
                {
                    var go = new GameObject("[KeepsTween]");
                    // DontDestroyOnLoad is applied only in play mode; outside play mode the host
                    // object is created in the current scene without it.
                    if (Application.isPlaying) DontDestroyOnLoad(go);
                    _instance = go.AddComponent<KeepsTween>();
                }
                return _instance;
            }
        }

        // -------------------------------------------------------
        // Global timing scale. Animation routines pass durations
        // through AdjustDuration() which divides by this value.
        // 1.0 = normal speed, 0.5 = half speed (slower), 2.0 = double speed (faster).
        // Values of 0 or below leave durations unchanged.
        // -------------------------------------------------------
        public static float GlobalSpeed = 1.0f;

        /// <summary>Adjust duration by global speed. GlobalSpeed > 1 = faster, < 1 = slower.</summary>
        private static float AdjustDuration(float d)
        {
            // Guards against dividing by zero or flipping the sign; e.g. GlobalSpeed 2 turns 0.6 s
            // into 0.3 s, while 0 or -1 leaves 0.6 s as it is.
            if (GlobalSpeed <= 0) return d; // no scaling
            return d / GlobalSpeed;
        }

        // -------------------------------------------------------
        // Easing curves (preset AnimationCurves)
        // -------------------------------------------------------
        public static readonly AnimationCurve EaseOutCubic = new AnimationCurve(
            new Keyframe(0f, 0f, 0f, 3f),
            new Keyframe(1f, 1f, 0f, 0f)
        );

        /// <summary>
        /// Keyframe arguments are time, value, in-tangent and out-tangent; this curve leaves 0 with
        /// slope 4 and already reaches 0.95 at half time, so most of the motion happens early.
        /// </summary>
        public static readonly AnimationCurve EaseOutExpo = new AnimationCurve(
            new Keyframe(0f, 0f, 0f, 4f),
            new Keyframe(0.5f, 0.95f, 0.2f, 0.2f),
            new Keyframe(1f, 1f, 0f, 0f)
        );

        /// <summary>
        /// Flat at both ends and steepest, with slope 2, at the midpoint (0.5, 0.5).
        /// </summary>
        public static readonly AnimationCurve EaseInOut = new AnimationCurve(
            new Keyframe(0f, 0f, 0f, 0f),
            new Keyframe(0.5f, 0.5f, 2f, 2f),
            new Keyframe(1f, 1f, 0f, 0f)
        );

        /// <summary>
        /// Starts with slope 2 and flattens to 0 at the end; it is the default curve for FadeTo and
        /// ColorTo.
        /// </summary>
        public static readonly AnimationCurve EaseOut = new AnimationCurve(
            new Keyframe(0f, 0f, 2f, 2f),
            new Keyframe(1f, 1f, 0f, 0f)
        );

        /// <summary>
        /// Mirror of EaseOut: starts flat and ends with slope 2.
        /// </summary>
        public static readonly AnimationCurve EaseIn = new AnimationCurve(
            new Keyframe(0f, 0f, 0f, 0f),
            new Keyframe(1f, 1f, 2f, 2f)
        );

        public static readonly AnimationCurve Linear = AnimationCurve.Linear(0f, 0f, 1f, 1f);

        /// <summary>
        /// Overshoots to 1.1 at 60% of the time, dips to 0.95 at 80% and settles at 1; the tweens
        /// use LerpUnclamped, so that 10% overshoot carries the value past the target.
        /// </summary>
        public static readonly AnimationCurve BounceOvershoot = new AnimationCurve(
            new Keyframe(0f, 0f, 0f, 0f),
            new Keyframe(0.6f, 1.1f, 1f, 1f),
            new Keyframe(0.8f, 0.95f, -0.5f, -0.5f),
            new Keyframe(1f, 1f, 0f, 0f)
        );

        // -------------------------------------------------------
        // Movement
        // -------------------------------------------------------
        public static IEnumerator MoveTo(RectTransform rt, Vector2 target,
            float duration, AnimationCurve ease = null)
        {
            // A null target ends the routine at once, before any frame is spent.
            if (rt == null) yield break;
            ease = ease ?? EaseOutCubic;
            duration = AdjustDuration(duration);
            // The start value is read on the routine's first step, not when the IEnumerator is
            // created, so inside a Sequence it starts from wherever the previous tween left off.
            Vector2 start = rt.anchoredPosition;
            float t = 0f;

            // With a duration of 0 or less the loop is skipped and the target is written on the
            // same frame without yielding.
            while (t < duration)
            {
                t += Time.deltaTime;
                // Clamp01 keeps the curve input in 0..1 even when the last frame overshoots the
                // duration; the curve output itself is not clamped.
                float p = ease.Evaluate(Mathf.Clamp01(t / duration));
                // The null check repeats every frame because the UI object may be destroyed while
                // the coroutine is suspended.
                if (rt != null) rt.anchoredPosition = Vector2.LerpUnclamped(start, target, p);
                yield return null;
            }
            // Snaps to the exact target, since a caller-supplied curve may not evaluate to exactly
            // 1 at time 1.
            if (rt != null) rt.anchoredPosition = target;
        }

        public static IEnumerator MoveWorldTo(RectTransform rt, Vector3 target,
            float duration, AnimationCurve ease = null)
        {
            if (rt == null) yield break;
            ease = ease ?? EaseOutCubic;
            duration = AdjustDuration(duration);
            // Works on world position rather than anchoredPosition, so the target can come
            // straight from PositionTracker's world-space snapshots.
            Vector3 start = rt.position;
            float t = 0f;

            while (t < duration)
            {
                t += Time.deltaTime;
                float p = ease.Evaluate(Mathf.Clamp01(t / duration));
                if (rt != null) rt.position = Vector3.LerpUnclamped(start, target, p);
                yield return null;
            }
            if (rt != null) rt.position = target;
        }

        // -------------------------------------------------------
        // Scale
        // -------------------------------------------------------
        public static IEnumerator ScaleTo(RectTransform rt, Vector3 target,
            float duration, AnimationCurve ease = null)
        {
            if (rt == null) yield break;
            ease = ease ?? EaseOutCubic;
            duration = AdjustDuration(duration);
            // localScale is relative to the parent, so a target of (1,1,1) means the element's own
            // unscaled size.
            Vector3 start = rt.localScale;
            float t = 0f;

            while (t < duration)
            {
                t += Time.deltaTime;
                float p = ease.Evaluate(Mathf.Clamp01(t / duration));
                if (rt != null) rt.localScale = Vector3.LerpUnclamped(start, target, p);
                yield return null;
            }
            if (rt != null) rt.localScale = target;
        }

        /// <summary>
        /// Uniform overload: a target of 1.5 becomes (1.5, 1.5, 1.5) and is forwarded to the
        /// Vector3 version.
        /// </summary>
        public static IEnumerator ScaleTo(RectTransform rt, float target,
            float duration, AnimationCurve ease = null)
        {
            return ScaleTo(rt, Vector3.one * target, duration, ease);
        }

        // -------------------------------------------------------
        // Fade (CanvasGroup)
        // -------------------------------------------------------
        public static IEnumerator FadeTo(CanvasGroup cg, float target,
            float duration, AnimationCurve ease = null)
        {
            if (cg == null) yield break;
            ease = ease ?? EaseOut;
            duration = AdjustDuration(duration);
            float start = cg.alpha;
            float t = 0f;

            while (t < duration)
            {
                t += Time.deltaTime;
                float p = ease.Evaluate(Mathf.Clamp01(t / duration));
                if (cg != null) cg.alpha = Mathf.LerpUnclamped(start, target, p);
                yield return null;
            }
            if (cg != null) cg.alpha = target;
        }

        // -------------------------------------------------------
        // Color lerp
        // -------------------------------------------------------
        public static IEnumerator ColorTo(Image img, Color target,
            float duration, AnimationCurve ease = null)
        {
            if (img == null) yield break;
            ease = ease ?? EaseOut;
            duration = AdjustDuration(duration);
            // All four channels are interpolated, including alpha, so an Image can also be faded
            // through ColorTo.
            Color start = img.color;
            float t = 0f;

            while (t < duration)
            {
                t += Time.deltaTime;
                float p = ease.Evaluate(Mathf.Clamp01(t / duration));
                if (img != null) img.color = Color.LerpUnclamped(start, target, p);
                yield return null;
            }
            if (img != null) img.color = target;
        }

        // -------------------------------------------------------
        // Rotation
        // -------------------------------------------------------
        public static IEnumerator RotateTo(RectTransform rt, Vector3 target,
            float duration, AnimationCurve ease = null)
        {
            if (rt == null) yield break;
            ease = ease ?? EaseInOut;
            duration = AdjustDuration(duration);
            // localEulerAngles are interpolated component by component as plain numbers, in the 0
            // to 360 form Unity reports them, rather than along the shortest rotation.
            Vector3 start = rt.localEulerAngles;
            float t = 0f;

            while (t < duration)
            {
                t += Time.deltaTime;
                float p = ease.Evaluate(Mathf.Clamp01(t / duration));
                if (rt != null) rt.localEulerAngles = Vector3.LerpUnclamped(start, target, p);
                yield return null;
            }
            if (rt != null) rt.localEulerAngles = target;
        }

        // -------------------------------------------------------
        // Shake effect
        // -------------------------------------------------------
        public static IEnumerator Shake(RectTransform rt, float intensity, float duration)
        {
            if (rt == null) yield break;
            duration = AdjustDuration(duration);
            // Offsets are applied around the position captured here, and that position is restored
            // at the end, which overwrites any move made to the element during the shake.
            Vector2 origin = rt.anchoredPosition;
            float t = 0f;

            while (t < duration)
            {
                t += Time.deltaTime;
                // Decay falls linearly from about 1 to 0, so the jitter shrinks over time; e.g.
                // with intensity 10, offsets halfway through reach at most 5 units per axis.
                float decay = 1f - (t / duration);
                float x = Random.Range(-1f, 1f) * intensity * decay;
                float y = Random.Range(-1f, 1f) * intensity * decay;
                if (rt != null) rt.anchoredPosition = origin + new Vector2(x, y);
                yield return null;
            }
            if (rt != null) rt.anchoredPosition = origin;
        }

        // -------------------------------------------------------
        // Pulse effect (scale up then back)
        // -------------------------------------------------------
        public static IEnumerator Pulse(RectTransform rt, float peakScale, float duration)
        {
            if (rt == null) yield break;
            duration = AdjustDuration(duration);
            Vector3 orig = rt.localScale;
            // peakScale multiplies the current scale; e.g. scale (2,2,1) with peakScale 1.1 peaks
            // at (2.2,2.2,1.1).
            Vector3 peak = orig * peakScale;
            // Time is split evenly, so a 0.4 s pulse scales up for 0.2 s and back down for 0.2 s,
            // using a clamped linear Lerp with no easing curve.
            float half = duration * 0.5f;
            float t = 0f;

            while (t < half)
            {
                t += Time.deltaTime;
                float p = t / half;
                if (rt != null) rt.localScale = Vector3.Lerp(orig, peak, p);
                yield return null;
            }

            // Reset so that the second half measures its own time from zero.
            t = 0f;
            while (t < half)
            {
                t += Time.deltaTime;
                float p = t / half;
                if (rt != null) rt.localScale = Vector3.Lerp(peak, orig, p);
                yield return null;
            }

            // Restores the exact starting scale.
            if (rt != null) rt.localScale = orig;
        }

        // -------------------------------------------------------
        // Wait
        // -------------------------------------------------------
        public static IEnumerator Wait(float seconds)
        {
            // WaitForSeconds counts scaled game time, so the wait also stretches with
            // Time.timeScale on top of GlobalSpeed.
            yield return new WaitForSeconds(AdjustDuration(seconds));
        }

        // -------------------------------------------------------
        // Sequential composition of coroutines
        // -------------------------------------------------------
        public static IEnumerator Sequence(params IEnumerator[] tweens)
        {
            // Each tween runs as its own coroutine on the shared host, and yielding its Coroutine
            // makes this routine wait for it to finish before starting the next; an empty list
            // ends at once.
            foreach (var tween in tweens)
                yield return Instance.StartCoroutine(tween);
        }

        // -------------------------------------------------------
        // Parallel composition of coroutines
        // -------------------------------------------------------
        public static IEnumerator Parallel(params IEnumerator[] tweens)
        {
            // Simple approach: start all, wait until all complete
            int remaining = tweens.Length;
            // Each tween is wrapped so that it decrements the counter captured by the lambda when
            // it completes; all of them start on the same frame.
            foreach (var tween in tweens)
                Instance.StartCoroutine(RunAndDecrement(tween, () => remaining--));

            // Polls once per frame until every wrapper has reported; with no tweens the counter is
            // already 0 and the routine ends without yielding.
            while (remaining > 0)
                yield return null;
        }

        /// <summary>
        /// Runs the routine as a nested coroutine and invokes the callback only after that routine
        /// has completed.
        /// </summary>
        private static IEnumerator RunAndDecrement(IEnumerator routine, System.Action onDone)
        {
            yield return Instance.StartCoroutine(routine);
            onDone();
        }

        // -------------------------------------------------------
        // Convenience: start a routine and return it (for caller control)
        // -------------------------------------------------------
        public static Coroutine Run(IEnumerator routine)
        {
            // The returned handle can be yielded on to wait for the routine, or passed to
            // StopCoroutine on Instance.
            return Instance.StartCoroutine(routine);
        }

        /// <summary>Fire and forget -- start a coroutine without needing to track it.</summary>
        public static void Fire(IEnumerator routine)
        {
            // The routine runs on the shared host, so it keeps going if the caller's own object is
            // disabled or destroyed.
            Instance.StartCoroutine(routine);
        }

        // -------------------------------------------------------
        // Stop everything
        // -------------------------------------------------------
        public static void StopAll()
        {
            // Reads the field, not Instance, so calling this with no host does not create one; it
            // stops every coroutine on the host, which includes tweens started by Run, Fire,
            // Sequence and Parallel.
            if (_instance != null) _instance.StopAllCoroutines();
        }
    }
}
