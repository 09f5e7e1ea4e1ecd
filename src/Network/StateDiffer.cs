/*
 * Compares two consecutive server snapshots and returns visual events for the changes it detects:
 * a phase change, a change of current player and a newly set winner. Events come out in that
 * order. If either snapshot is null, the list is empty.
 */
using System.Collections.Generic;
using MelraVex.Animation;

namespace MelraVex.Network
{
    /// <summary>
    /// Compares two server states and generates visual events for animations.
    /// </summary>
    public static class StateDiffer
    {
        public static List<GameEvent> Diff(ServerGameState oldState, ServerGameState newState, int myPlayerNum)
        {
            var events = new List<GameEvent>();
            if (oldState == null || newState == null) return events;

            // Phase changed
            if (oldState.phase != newState.phase)
            {
                // Phases are parsed through StateConverter, so an unknown phase string arrives as
                // Draw.
                events.Add(new GameEvent
                {
                    type = GameEventType.PhaseChanged,
                    playerNum = newState.current_player,
                    toPhase = StateConverter.ParsePhase(newState.phase),
                    fromPhase = StateConverter.ParsePhase(oldState.phase)
                });
            }

            // Turn switched
            if (oldState.current_player != newState.current_player)
            {
                events.Add(new GameEvent
                {
                    type = GameEventType.TurnSwitched,
                    playerNum = newState.current_player
                });
            }

            // Game won
            if (!oldState.winner.HasValue && newState.winner.HasValue)
            {
                // Fires only when the winner goes from unset to set, so later snapshots that still
                // carry the winner add no repeat event.
                events.Add(new GameEvent
                {
                    type = GameEventType.GameWon,
                    winner = newState.winner.Value
                });
            }

            return events;
        }
    }
}
