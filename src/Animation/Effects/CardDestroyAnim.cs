using UnityEngine;

namespace MelraVex.Animation.Effects
{
    /// <summary>
    /// Held by AnimationManager beside the other effects; no event plays it yet, so it has no
    /// members.
    /// </summary>
    public class CardDestroyAnim : MonoBehaviour
    {
    }
}
