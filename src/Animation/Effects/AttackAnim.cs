using System.Collections;
using UnityEngine;

namespace MelraVex.Animation.Effects
{
    /// <summary>
    /// Moves a temporary copy of the attacking army toward its target and back: a short lunge when
    /// the attack is declared, and the full strike with damage numbers, deaths and keep damage
    /// when combat resolves.
    /// </summary>
    public class AttackAnim : MonoBehaviour
    {
        public IEnumerator PlayDeclare(GameEvent evt)
        {
            var overlay = AnimationOverlay.Instance;
            var tracker = PositionTracker.Instance;
            var particles = UIParticleManager.Instance;
            if (overlay == null || tracker == null) yield break;

            int pn = evt.playerNum;
            int opp = pn == 1 ? 2 : 1;
            int lane = evt.lane;

            Vector3 fromPos = tracker.GetArmyPos(pn, lane, evt.armyIndex);
            // The target is not known yet when the attack is declared, so the lunge points at the
            // enemy keep of the lane.
            Vector3 lungePos = Vector3.Lerp(fromPos, tracker.GetKeepPos(opp, lane), 0.25f);

            var tempArmy = overlay.CreateTempBoardArmy(new CardInstance(evt.card, lane), fromPos);
            var rt = tempArmy.GetComponent<RectTransform>();

            yield return KeepsTween.Run(KeepsTween.Parallel(
                KeepsTween.MoveWorldTo(rt, lungePos, 0.2f, KeepsTween.EaseOut),
                KeepsTween.ScaleTo(rt, 1.1f, 0.2f, KeepsTween.EaseOut)
            ));

            if (particles != null)
                particles.EmitSparks(overlay.WorldToOverlay(lungePos), ColorUtil.AccentRed, 10);

            yield return KeepsTween.Run(KeepsTween.Parallel(
                KeepsTween.MoveWorldTo(rt, fromPos, 0.2f, KeepsTween.EaseInOut),
                KeepsTween.ScaleTo(rt, 1f, 0.2f, KeepsTween.EaseInOut)
            ));

            overlay.DestroyTemp(tempArmy);
        }

        /// <summary>
        /// playerNum is the attacking player; the defender's armies and keeps belong to the other
        /// one.
        /// </summary>
        public IEnumerator PlayCombat(CombatEventData combat, int playerNum)
        {
            var overlay = AnimationOverlay.Instance;
            var tracker = PositionTracker.Instance;
            var particles = UIParticleManager.Instance;
            var damageNum = GetComponent<DamageNumberAnim>();
            var keepDamage = GetComponent<KeepDamageAnim>();
            if (overlay == null || tracker == null) yield break;

            int pn = playerNum;
            int opp = pn == 1 ? 2 : 1;
            bool armyTarget = combat.defenderData != null;

            Vector3 fromPos = tracker.GetArmyPos(pn, combat.attackerLane, combat.attackerIndex);
            // A blocker or attacked army is struck where it stands; an unblocked attack goes for
            // the enemy keep of its lane.
            Vector3 targetPos = armyTarget
                ? tracker.GetArmyPos(opp, combat.defenderLane, combat.defenderIndex)
                : tracker.GetKeepPos(opp, combat.attackerLane);
            Vector3 strikePos = Vector3.Lerp(fromPos, targetPos, 0.8f);

            var tempArmy = overlay.CreateTempBoardArmy(new CardInstance(combat.attackerData, combat.attackerLane), fromPos);
            var rt = tempArmy.GetComponent<RectTransform>();
            var cg = tempArmy.GetComponent<CanvasGroup>();
            Vector2 armySize = rt.sizeDelta;

            yield return KeepsTween.Run(KeepsTween.Parallel(
                KeepsTween.MoveWorldTo(rt, strikePos, 0.25f, KeepsTween.EaseIn),
                KeepsTween.ScaleTo(rt, 1.15f, 0.25f, KeepsTween.EaseOut)
            ));

            if (armyTarget)
            {
                if (particles != null)
                    particles.EmitImpact(overlay.WorldToOverlay(targetPos), ColorUtil.AccentRed, 12);

                // Both sides take damage in an army fight, each shown 20 units above the army.
                if (damageNum != null)
                {
                    damageNum.Spawn(targetPos + Vector3.up * 20f, combat.damageToDefender, DamageNumberType.Damage);
                    damageNum.Spawn(strikePos + Vector3.up * 20f, combat.damageToAttacker, DamageNumberType.Damage);
                }

                yield return KeepsTween.Run(KeepsTween.Wait(0.3f));

                if (combat.defenderDied && particles != null)
                    particles.EmitShatter(overlay.WorldToOverlay(targetPos), armySize,
                        ColorUtil.CardColors[combat.defenderData.primaryColor], 20);
            }
            else if (combat.keepDamaged && keepDamage != null)
            {
                // The keep's own effects show the hit, and its destruction when the blow is fatal.
                var keepEvt = new GameEvent
                {
                    type = GameEventType.KeepDamaged,
                    playerNum = opp,
                    lane = combat.attackerLane,
                    damageAmount = combat.keepDamageAmount,
                    oldHP = combat.keepOldHP
                };
                yield return StartCoroutine(keepDamage.Play(keepEvt));
                if (combat.keepDestroyed)
                {
                    keepEvt.type = GameEventType.KeepDestroyed;
                    yield return StartCoroutine(keepDamage.PlayDestruction(keepEvt));
                }
            }

            if (combat.attackerDied)
            {
                // A fallen attacker breaks apart where it struck instead of returning.
                if (particles != null)
                    particles.EmitShatter(overlay.WorldToOverlay(strikePos), armySize,
                        ColorUtil.CardColors[combat.attackerData.primaryColor], 20);
                yield return KeepsTween.Run(KeepsTween.Parallel(
                    KeepsTween.ScaleTo(rt, 0.5f, 0.3f, KeepsTween.EaseIn),
                    KeepsTween.FadeTo(cg, 0f, 0.3f)
                ));
            }
            else
            {
                yield return KeepsTween.Run(KeepsTween.Parallel(
                    KeepsTween.MoveWorldTo(rt, fromPos, 0.25f, KeepsTween.EaseInOut),
                    KeepsTween.ScaleTo(rt, 1f, 0.25f, KeepsTween.EaseInOut)
                ));
            }

            overlay.DestroyTemp(tempArmy);
        }
    }
}
