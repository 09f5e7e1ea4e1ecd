using UnityEngine;
using UnityEngine.UI;
using MelraVex.UI;

namespace MelraVex.Animation.Effects
{
    /// <summary>
    /// Styles of floating number.
    /// </summary>
    public enum DamageNumberType { Damage, Heal, Buff }
}
