/*
 * Plays game events as a sequence of UI animations and runs a board refresh once they finish.
 * Initialize adds the overlay canvas, the position tracker, the particle manager and one component
 * per effect to this GameObject. Callers queue events with EnqueueEvent and then call
 * RequestRefresh. That starts a coroutine which takes events off the queue one at a time and waits
 * for each effect coroutine to finish. Only then does it run the latest refresh action and
 * recapture positions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using MelraVex;
using MelraVex.UI;
using MelraVex.Animation.Effects;

namespace MelraVex.Animation
{
    public class AnimationManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Initialize, not in Awake, so Instance is null until Initialize has run;
        /// initializing a second manager overwrites the field.
        /// </summary>
        private static AnimationManager _instance;
        public static AnimationManager Instance => _instance;

        public bool IsAnimating { get; private set; }
        /// <summary>
        /// When true, EnqueueEvent drops events, and RequestRefresh refreshes at once whenever no
        /// pass is running.
        /// </summary>
        public bool skipAnimations = false;

        /// <summary>
        /// Filled by EnqueueEvent and emptied only by ProcessQueue; queuing alone never starts
        /// playback.
        /// </summary>
        private Queue<GameEvent> eventQueue = new Queue<GameEvent>();
        /// <summary>
        /// Holds only the most recent action: a second RequestRefresh during playback overwrites
        /// the first, so one refresh runs per pass.
        /// </summary>
        private Action pendingRefresh;
        /// <summary>
        /// Cleared after the refresh runs, so a repeated ExecuteRefresh does nothing until
        /// RequestRefresh sets it again.
        /// </summary>
        private bool refreshRequested;

        // Effect components
        private CardDrawAnim cardDraw;
        private CardPlayAnim cardPlay;
        private AttackAnim attack;
        private DamageNumberAnim damageNumber;
        private CardDestroyAnim cardDestroy;
        private ManaTapAnim manaTap;
        private PhaseTransitionAnim phaseTransition;
        private KeepDamageAnim keepDamage;
        private VictoryDefeatAnim victoryDefeat;
        private HandFanAnim handFan;
        private ManaConvertAnim manaConvert;

        /// <summary>
        /// Must run before any playback. The overlay is set up first because the particle manager
        /// is parented to its Root, which exists only after AnimationOverlay.Initialize.
        /// </summary>
        public void Initialize()
        {
            _instance = this;

            // Create overlay for temporary animation objects
            var overlay = gameObject.AddComponent<AnimationOverlay>();
            overlay.Initialize();

            // Position tracker
            var tracker = gameObject.AddComponent<PositionTracker>();
            tracker.Initialize();

            // Particle manager
            var particles = gameObject.AddComponent<UIParticleManager>();
            particles.Initialize(overlay.Root);

            // Effect components
            cardDraw = gameObject.AddComponent<CardDrawAnim>();
            cardPlay = gameObject.AddComponent<CardPlayAnim>();
            attack = gameObject.AddComponent<AttackAnim>();
            damageNumber = gameObject.AddComponent<DamageNumberAnim>();
            cardDestroy = gameObject.AddComponent<CardDestroyAnim>();
            manaTap = gameObject.AddComponent<ManaTapAnim>();
            phaseTransition = gameObject.AddComponent<PhaseTransitionAnim>();
            keepDamage = gameObject.AddComponent<KeepDamageAnim>();
            victoryDefeat = gameObject.AddComponent<VictoryDefeatAnim>();
            handFan = gameObject.AddComponent<HandFanAnim>();
            manaConvert = gameObject.AddComponent<ManaConvertAnim>();
        }

        /// <summary>
        /// Enqueue a single animation event.
        /// </summary>
        public void EnqueueEvent(GameEvent evt)
        {
            if (skipAnimations) return;
            eventQueue.Enqueue(evt);
        }

        /// <summary>
        /// Request an animated refresh. Events are queued, refresh runs after all events complete.
        /// </summary>
        public void RequestRefresh(Action refreshAction)
        {
            pendingRefresh = refreshAction;
            refreshRequested = true;

            // With nothing to animate the refresh runs immediately so the board never waits on an
            // empty queue; while an animation still plays, the running pass refreshes after it.
            if (!IsAnimating && (eventQueue.Count == 0 || skipAnimations))
            {
                ExecuteRefresh();
                return;
            }

            // Reached only with events queued. If a pass is already running, it will empty the
            // queue and use the refresh just stored. Example: with two events queued and no pass
            // running, ProcessQueue starts, plays both in order, then refreshes.
            if (!IsAnimating)
                StartCoroutine(ProcessQueue());
        }

        private IEnumerator ProcessQueue()
        {
            // Set before the first yield, so RequestRefresh calls made during this pass do not
            // start a second coroutine.
            IsAnimating = true;
            // Re-checked on each iteration, so events enqueued while an earlier one plays still
            // run in this pass.
            while (eventQueue.Count > 0)
            {
                var evt = eventQueue.Dequeue();
                // Yielding the nested coroutine makes each animation finish before the next one
                // starts.
                yield return StartCoroutine(PlayAnimation(evt));
            }
            // Runs while IsAnimating is still true and then clears it; if no refresh was
            // requested, this call does nothing.
            ExecuteRefresh();
            IsAnimating = false;
        }

        /// <summary>
        /// Execute the pending board refresh, then call CapturePositionsFromBoard.
        /// </summary>
        private void ExecuteRefresh()
        {
            // The flag keeps the same stored action from running twice.
            if (pendingRefresh != null && refreshRequested)
            {
                pendingRefresh();
                refreshRequested = false;
                CapturePositionsFromBoard();
            }
        }

        public void CapturePositionsFromBoard()
        {
        }

        private IEnumerator PlayAnimation(GameEvent evt)
        {
            // Event types without a case here, such as TurnSwitched, play nothing, and the pass
            // moves straight on to the next event.
            switch (evt.type)
            {
                case GameEventType.CardDrawn:
                    yield return StartCoroutine(cardDraw.Play(evt));
                    break;
                case GameEventType.CardPlayed:
                    yield return StartCoroutine(cardPlay.Play(evt));
                    break;
                case GameEventType.TacticPlayed:
                case GameEventType.ReactionPlayed:
                    yield return StartCoroutine(cardPlay.PlaySpell(evt));
                    break;
                case GameEventType.ResourcePlayed:
                    yield return StartCoroutine(cardPlay.PlayResource(evt));
                    break;
                case GameEventType.AttackDeclared:
                    yield return StartCoroutine(attack.PlayDeclare(evt));
                    break;
                case GameEventType.CombatResolved:
                    // Plays each combat in the list in turn, finishing one before the next starts;
                    // a null list plays nothing.
                    if (evt.combatResults != null)
                    {
                        foreach (var combat in evt.combatResults)
                        {
                            yield return StartCoroutine(attack.PlayCombat(combat, evt.playerNum));
                        }
                    }
                    break;
                case GameEventType.KeepDamaged:
                    yield return StartCoroutine(keepDamage.Play(evt));
                    break;
                case GameEventType.KeepDestroyed:
                    yield return StartCoroutine(keepDamage.PlayDestruction(evt));
                    break;
                case GameEventType.ManaTapped:
                    yield return StartCoroutine(manaTap.Play(evt));
                    break;
                case GameEventType.PhaseChanged:
                    yield return StartCoroutine(phaseTransition.Play(evt));
                    break;
                case GameEventType.GameWon:
                    yield return StartCoroutine(victoryDefeat.Play(evt));
                    break;
                case GameEventType.KeepActivated:
                    yield return StartCoroutine(keepDamage.PlayActivation(evt));
                    break;
                case GameEventType.ManaConverted:
                    yield return StartCoroutine(manaConvert.Play(evt));
                    break;
            }
        }
    }
}
