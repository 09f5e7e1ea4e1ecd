/*
 * Records world positions of board elements at one moment, so animations can aim at where cards
 * were even after the live layout has changed. CaptureSnapshot replaces the stored BoardSnapshot
 * wholesale from the given transforms, and the query methods read from it. When a slot is missing,
 * the queries fall back from a hand slot to the deck, and from an army slot or an empty lane to
 * that lane's keep. Initialize must run first, because it registers the static Instance and
 * creates the empty snapshot the queries read.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MelraVex.Animation
{
    /// <summary>
    /// Tracks board element positions for animation targeting.
    /// Takes snapshots of hand/army/keep positions so animations know where cards are.
    /// </summary>
    public class PositionTracker : MonoBehaviour
    {
        /// <summary>
        /// Set only by Initialize, so Instance stays null until some caller runs it.
        /// </summary>
        private static PositionTracker _instance;
        public static PositionTracker Instance => _instance;

        private BoardSnapshot lastSnapshot;
        public BoardSnapshot LastSnapshot => lastSnapshot;

        public void Initialize()
        {
            _instance = this;
            // Empty until captured: the lane arrays are null and the keep, pile and center
            // positions are zero.
            lastSnapshot = new BoardSnapshot();
        }

        /// <summary>
        /// Capture current positions of all tracked elements.
        /// </summary>
        public void CaptureSnapshot(
            Transform p1HandContent, Transform p2HandContent,
            Transform[] p1ArmyContainers, Transform[] p2ArmyContainers,
            Transform[] p1KeepSlots, Transform[] p2KeepSlots,
            Transform p1DeckPile, Transform p2DeckPile,
            Transform p1GraveyardPile, Transform p2GraveyardPile,
            Transform manaContainer, Transform resourceContainer)
        {
            // A new snapshot is built each time, so a reference to the previous one obtained
            // through LastSnapshot keeps its old values.
            lastSnapshot = new BoardSnapshot();

            // Hand positions
            lastSnapshot.p1HandPositions = GetChildWorldPositions(p1HandContent);
            // Children are read in sibling order, so hand index 0 is the first child.
            lastSnapshot.p2HandPositions = GetChildWorldPositions(p2HandContent);

            // Army positions per lane
            for (int lane = 0; lane < 3; lane++)
            {
                // The lane and slot arrays must each hold at least three entries; null entries are
                // allowed and give an empty lane or a zero position.
                lastSnapshot.p1ArmyPositions[lane] = GetChildWorldPositionArray(p1ArmyContainers[lane]);
                lastSnapshot.p2ArmyPositions[lane] = GetChildWorldPositionArray(p2ArmyContainers[lane]);
                lastSnapshot.p1KeepPositions[lane] = GetWorldCenter(p1KeepSlots[lane]);
                lastSnapshot.p2KeepPositions[lane] = GetWorldCenter(p2KeepSlots[lane]);
            }

            // Pile positions
            lastSnapshot.p1DeckPos = GetWorldCenter(p1DeckPile);
            lastSnapshot.p2DeckPos = GetWorldCenter(p2DeckPile);
            lastSnapshot.p1GraveyardPos = GetWorldCenter(p1GraveyardPile);
            lastSnapshot.p2GraveyardPos = GetWorldCenter(p2GraveyardPile);
            lastSnapshot.manaContainerPos = GetWorldCenter(manaContainer);
            lastSnapshot.resourceContainerPos = GetWorldCenter(resourceContainer);

            // Screen center
            lastSnapshot.screenCenter = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        }

        // -------------------------------------------------------
        // Query helpers
        // -------------------------------------------------------
        public Vector3 GetDeckPos(int playerNum) =>
            playerNum == 1 ? lastSnapshot.p1DeckPos : lastSnapshot.p2DeckPos;

        /// <summary>
        /// Player number 1 selects player one; any other value selects player two, here and in
        /// every query.
        /// </summary>
        public Vector3 GetGraveyardPos(int playerNum) =>
            playerNum == 1 ? lastSnapshot.p1GraveyardPos : lastSnapshot.p2GraveyardPos;

        public Vector3 GetHandCardPos(int playerNum, int index)
        {
            var positions = playerNum == 1 ? lastSnapshot.p1HandPositions : lastSnapshot.p2HandPositions;
            // E.g. with three cards, index 5 returns the third card's position; with an empty hand
            // the deck position is returned.
            if (index >= 0 && index < positions.Count)
                return positions[index];
            // Fallback: return last hand position or deck
            return positions.Count > 0 ? positions[positions.Count - 1] : GetDeckPos(playerNum);
        }

        public Vector3 GetArmyPos(int playerNum, int lane, int index)
        {
            var armyPositions = playerNum == 1 ? lastSnapshot.p1ArmyPositions : lastSnapshot.p2ArmyPositions;
            // Lanes that were never captured have null arrays, which this check sends to the keep
            // fallback.
            if (lane >= 0 && lane < 3 && armyPositions[lane] != null && index >= 0 && index < armyPositions[lane].Length)
                return armyPositions[lane][index];
            return GetKeepPos(playerNum, lane);
        }

        public Vector3 GetKeepPos(int playerNum, int lane)
        {
            // An out-of-range lane yields screenCenter, which is in pixel coordinates unlike the
            // other positions.
            if (lane < 0 || lane >= 3) return lastSnapshot.screenCenter;
            return playerNum == 1
                ? lastSnapshot.p1KeepPositions[lane]
                : lastSnapshot.p2KeepPositions[lane];
        }

        public Vector3 GetLaneCenter(int playerNum, int lane)
        {
            var armyPositions = playerNum == 1 ? lastSnapshot.p1ArmyPositions : lastSnapshot.p2ArmyPositions;
            if (lane >= 0 && lane < 3 && armyPositions[lane] != null && armyPositions[lane].Length > 0)
            {
                // Return the average unit position in this lane
                Vector3 center = Vector3.zero;
                // Averages the unit positions; e.g. two units at x 100 and x 300 give x 200.
                foreach (var p in armyPositions[lane]) center += p;
                return center / armyPositions[lane].Length;
            }
            // An empty or uncaptured lane falls back to its keep position.
            return GetKeepPos(playerNum, lane);
        }

        // -------------------------------------------------------
        // Helpers (internal)
        // -------------------------------------------------------
        private List<Vector3> GetChildWorldPositions(Transform parent)
        {
            var list = new List<Vector3>();
            if (parent == null) return list;
            for (int i = 0; i < parent.childCount; i++)
                list.Add(parent.GetChild(i).position);
            return list;
        }

        private Vector3[] GetChildWorldPositionArray(Transform parent)
        {
            // A null container gives an empty array, which the lane queries treat like an empty
            // lane.
            if (parent == null) return new Vector3[0];
            var arr = new Vector3[parent.childCount];
            for (int i = 0; i < parent.childCount; i++)
                arr[i] = parent.GetChild(i).position;
            return arr;
        }

        private Vector3 GetWorldCenter(Transform t)
        {
            // A missing transform maps to the world origin instead of failing, so a null pile ends
            // up at Vector3.zero.
            if (t == null) return Vector3.zero;
            // Transform.position is the pivot, which is the visual center only when the pivot is
            // centered.
            return t.position;
        }
    }

    /// <summary>
    /// Snapshot of all tracked board positions at a point in time.
    /// </summary>
    public class BoardSnapshot
    {
        public List<Vector3> p1HandPositions = new List<Vector3>();
        public List<Vector3> p2HandPositions = new List<Vector3>();
        /// <summary>
        /// The outer arrays hold three lanes; each inner array stays null until CaptureSnapshot
        /// fills it.
        /// </summary>
        public Vector3[][] p1ArmyPositions = new Vector3[3][]; // [lane][unitIndex]
        public Vector3[][] p2ArmyPositions = new Vector3[3][];
        /// <summary>
        /// Holds one keep position per lane, indexed by lane.
        /// </summary>
        public Vector3[] p1KeepPositions = new Vector3[3];
        public Vector3[] p2KeepPositions = new Vector3[3];
        public Vector3 p1DeckPos;
        public Vector3 p2DeckPos;
        public Vector3 p1GraveyardPos;
        public Vector3 p2GraveyardPos;
        public Vector3 manaContainerPos;
        public Vector3 resourceContainerPos;
        public Vector3 screenCenter;
    }
}
