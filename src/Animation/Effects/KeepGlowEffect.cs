using UnityEngine;
using UnityEngine.UI;

namespace MelraVex.Animation.Effects
{
    /// <summary>
    /// Pulses the alpha of the Outline already on its object, to mark a keep, army or resource that
    /// can act now. It is added after the Outline and goes with the object on the next refresh.
    /// </summary>
    public class KeepGlowEffect : MonoBehaviour
    {
        private static readonly float PulseSpeed = 2f;

        private Outline outline;
        private Color baseColor;

        private void Start()
        {
            outline = GetComponent<Outline>();
            baseColor = outline.effectColor;
        }

        private void Update()
        {
            // The alpha swings between 30% and full, one pulse every PI seconds at speed 2.
            float t = (Mathf.Sin(Time.time * PulseSpeed) + 1f) * 0.5f;
            outline.effectColor = new Color(baseColor.r, baseColor.g, baseColor.b, Mathf.Lerp(0.3f, 1f, t));
        }
    }
}
