/*
 * Lists the kinds of game event the animation layer can receive, from card and combat actions to
 * mana, phase, turn and end-of-game changes.
 */
using UnityEngine;
using Newtonsoft.Json;

namespace MelraVex.Animation
{
    public enum GameEventType
    {
        CardDrawn,
        CardPlayed,
        TacticPlayed,
        ReactionPlayed,
        ResourcePlayed,
        AttackDeclared,
        BlockDeclared,
        CombatResolved,
        ArmyDamaged,
        ArmyDestroyed,
        KeepDamaged,
        KeepDestroyed,
        ManaTapped,
        ManaUntapped,
        PhaseChanged,
        TurnSwitched,
        GameWon,
        KeepActivated,
        KeepAbilityUsed,
        ManaConverted,
    }
}
