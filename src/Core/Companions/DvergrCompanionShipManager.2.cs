using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    /// <summary>
    /// Seats hired companions owned by the local player on the ship the player is aboard and pins
    /// them to fixed ship-local seats. Only one ship is tracked at a time. Leaving or switching
    /// ship releases every passenger.
    /// </summary>
    internal static class DvergrCompanionShipManager
    {
        /// <summary>
        /// These must equal the keys in DvergrCompanionState, or boarding will stop recognising
        /// hired companions.
        /// </summary>
        private const string HiredKey = "HexDvergr_IsHired";
        private const string OwnerKey = "HexDvergr_HiredBy";
        private const float BoardingRange = 30f;
        private const float BoardingDelay = 1f;
        private const float BoardingCheckInterval = 1f;
        private const float PassengerSpacing = 0.75f;
        private const float PassengerRowSpacing = 0.75f;
        private const float PassengerBowOffset = 5f;
        private const float BoardingHeightOffset = 0.1f;
        private const float PositionCorrectionDistance = 0.15f;
        private const float DisembarkDistance = 2f;
        private const float DisembarkRaycastHeight = 5f;
        private const float DisembarkRaycastDistance = 15f;

        /// <summary>
        /// The seat is kept in ship-local space, so it follows the ship as it moves and turns.
        /// </summary>
        private sealed class PassengerState
        {
            internal Ship Ship;
            internal Vector3 LocalPosition;
        }

        private static readonly Dictionary<Character, PassengerState> _passengers = new Dictionary<Character, PassengerState>();
        /// <summary>
        /// This buffer is reused so passengers can be released after the dictionary loop ends.
        /// Removing entries inside the foreach would throw.
        /// </summary>
        private static readonly List<Character> _removalBuffer = new List<Character>();

        private static Ship _currentShip;
        private static float _nextBoardingCheckTime;
        private static float _boardingReadyTime;
        private static int _nextPassengerIndex;
        private static bool _boardingPending;
        private static Vector3 _boardingOriginLocalPosition;
        private static Vector3 _boardingForwardLocalDirection;
        private static Vector3 _boardingRightLocalDirection;

        internal static bool IsPassenger(Character character)
        {
            return character && _passengers.ContainsKey(character);
        }

        /// <summary>
        /// Meant to run every frame. The order is: detect a ship change, wait out the delay,
        /// capture the reference, board, then pin passengers.
        /// </summary>
        internal static void Update()
        {
            Player player = Player.m_localPlayer;
            if (!player)
            {
                ClearPassengers();
                return;
            }

            Ship ship = Ship.GetLocalShip();
            // A change of ship, including stepping off to null, releases everyone first, because
            // seats belong to the old ship. Seat numbering then restarts at 0.
            if (ship != _currentShip)
            {
                DisembarkAll();

                _currentShip = ship;
                _nextPassengerIndex = 0;
                _nextBoardingCheckTime = 0f;
                _boardingPending = false;
                _boardingReadyTime = 0f;

                if (_currentShip)
                {
                    _boardingPending = true;
                    // The player's position is sampled one second after the ship is first
                    // reported, not on the same frame.
                    _boardingReadyTime = Time.time + BoardingDelay;
                    Plugin.Log.LogInfo(
                        "[Dvergr Ship] Player entered ship: " +
                        "Ship=" + _currentShip.name + ", " +
                        string.Format("BoardingDelay={0:F2}s, ", BoardingDelay) +
                        string.Format("InitialPlayerPosition={0}", player.transform.position));
                }
            }

            if (!_currentShip)
            {
                return;
            }

            if (_boardingPending)
            {
                if (Time.time < _boardingReadyTime)
                {
                    return;
                }

                CaptureBoardingPosition(player, _currentShip);
                _boardingPending = false;

                Plugin.Log.LogInfo(
                    "[Dvergr Ship] Boarding delay completed: " +
                    "Ship=" + _currentShip.name + ", " +
                    string.Format("PlayerPosition={0}", player.transform.position));

                BoardCompanions(player, _currentShip);
                // From here on, companions are rescanned once per second, so those who come into
                // range later still board. Already-seated ones are skipped.
                _nextBoardingCheckTime = Time.time + BoardingCheckInterval;
            }
            else if (Time.time >= _nextBoardingCheckTime)
            {
                BoardCompanions(player, _currentShip);
                _nextBoardingCheckTime = Time.time + BoardingCheckInterval;
            }

            UpdatePassengers(player);
        }

        internal static void RemoveCharacter(Character character)
        {
            _passengers.Remove(character);
        }

        /// <summary>
        /// Captures the player's position and heading in ship space. Only the origin's height feeds
        /// seat placement. Directions are flattened and normalised. If one is nearly vertical
        /// (length under about 0.03), it falls back to the ship's own axis.
        /// </summary>
        private static void CaptureBoardingPosition(Player player, Ship ship)
        {
            _boardingOriginLocalPosition = ship.transform.InverseTransformPoint(
                player.transform.position);

            _boardingForwardLocalDirection = ship.transform.InverseTransformDirection(
                player.transform.forward);

            _boardingRightLocalDirection = ship.transform.InverseTransformDirection(
                player.transform.right);

            _boardingForwardLocalDirection.y = 0f;
            _boardingRightLocalDirection.y = 0f;

            if (_boardingForwardLocalDirection.sqrMagnitude < 0.001f)
            {
                _boardingForwardLocalDirection = Vector3.forward;
            }
            else
            {
                _boardingForwardLocalDirection.Normalize();
            }

            if (_boardingRightLocalDirection.sqrMagnitude < 0.001f)
            {
                _boardingRightLocalDirection = Vector3.right;
            }
            else
            {
                _boardingRightLocalDirection.Normalize();
            }

            Plugin.Log.LogInfo(
                "[Dvergr Ship] Boarding reference captured: " +
                "Ship=" + ship.name + ", " +
                string.Format("LocalPosition={0}, ", _boardingOriginLocalPosition) +
                string.Format("LocalForward={0}, ", _boardingForwardLocalDirection) +
                string.Format("LocalRight={0}", _boardingRightLocalDirection));
        }

        /// <summary>
        /// Boards only owned companions that are not in sentry mode, not yet seated, and within 30
        /// m of the player. The seat index only advances when a companion actually boards. A
        /// passenger who leaves mid-voyage does not free the index.
        /// </summary>
        private static void BoardCompanions(Player player, Ship ship)
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                if (!IsOwnedCompanion(character, player) ||
                    DvergrCompanionSentryMode.IsActive(character) ||
                    _passengers.ContainsKey(character))
                {
                    continue;
                }

                float distance = Vector3.Distance(
                    character.transform.position,
                    player.transform.position);

                if (distance > BoardingRange)
                {
                    continue;
                }

                int passengerIndex = _nextPassengerIndex;
                Vector3 localPosition = GetPassengerLocalPosition(passengerIndex);
                Vector3 seatPosition = ship.transform.TransformPoint(localPosition);

                MonsterAI monsterAI = character.GetComponent<MonsterAI>();
                if (monsterAI)
                {
                    // Clearing the follow target and stopping the AI keeps it from walking off its
                    // seat.
                    monsterAI.SetFollowTarget(null);
                    monsterAI.ResetPatrolPoint();
                    monsterAI.StopMoving();
                }

                _passengers.Add(character, new PassengerState
                {
                    Ship = ship,
                    LocalPosition = localPosition
                });

                MoveCharacter(character, seatPosition);
                _nextPassengerIndex++;

                Plugin.Log.LogInfo(
                    "[Dvergr Ship] Boarded: " +
                    "Dvergr=" + character.name + ", " +
                    "Ship=" + ship.name + ", " +
                    string.Format("Position={0}, ", seatPosition) +
                    string.Format("LocalPosition={0}, ", localPosition) +
                    string.Format("PassengerIndex={0}, ", passengerIndex) +
                    string.Format("Distance={0:F2}", distance));
            }
        }

        /// <summary>
        /// Seats come in pairs left and right of the ship's centre line. Rows step back 0.75 m from
        /// 5 m forward. Examples: index 0 is (-0.75, y, 5), index 1 is (0.75, y, 5), index 2 is
        /// (-0.75, y, 4.25), and index 5 is (0.75, y, 3.5).
        /// </summary>
        private static Vector3 GetPassengerLocalPosition(int passengerIndex)
        {
            int column = passengerIndex % 2;
            int row = passengerIndex / 2;

            float side = column == 0
                ? -PassengerSpacing
                : PassengerSpacing;

            float forward = PassengerBowOffset - (PassengerRowSpacing * row);

            return new Vector3(
                side,
                _boardingOriginLocalPosition.y + BoardingHeightOffset,
                forward);
        }

        /// <summary>
        /// Drops passengers that are destroyed, on a different ship, or no longer owned companions.
        /// They are released where they stand. The rest are snapped back if they drift more than
        /// 0.15 m; otherwise their velocity is zeroed so physics can't slide them.
        /// </summary>
        private static void UpdatePassengers(Player player)
        {
            _removalBuffer.Clear();

            foreach (KeyValuePair<Character, PassengerState> pair in _passengers)
            {
                Character character = pair.Key;
                PassengerState state = pair.Value;

                // IsOwnedCompanion also requires network ownership, so losing ownership of a
                // passenger releases it.
                if (!character ||
                    !state.Ship ||
                    state.Ship != _currentShip ||
                    !IsOwnedCompanion(character, player))
                {
                    _removalBuffer.Add(character);
                    continue;
                }

                Vector3 targetPosition = state.Ship.transform.TransformPoint(state.LocalPosition);
                float distance = Vector3.Distance(character.transform.position, targetPosition);

                if (distance > PositionCorrectionDistance)
                {
                    MoveCharacter(character, targetPosition);
                }
                else
                {
                    Rigidbody rigidBody = character.GetComponent<Rigidbody>();
                    if (rigidBody)
                    {
                        rigidBody.linearVelocity = Vector3.zero;
                        rigidBody.angularVelocity = Vector3.zero;
                    }
                }
            }

            foreach (Character character in _removalBuffer)
            {
                ReleasePassenger(character, player, relocate: false);
            }
        }

        /// <summary>
        /// Goes through the Rigidbody when one exists, so physics state matches the new spot.
        /// Zeroing velocity first stops old momentum carrying over.
        /// </summary>
        private static void MoveCharacter(Character character, Vector3 position)
        {
            Rigidbody rigidBody = character.GetComponent<Rigidbody>();
            if (rigidBody)
            {
                rigidBody.linearVelocity = Vector3.zero;
                rigidBody.angularVelocity = Vector3.zero;
                rigidBody.position = position;
            }
            else
            {
                character.transform.position = position;
            }
        }

        /// <summary>
        /// A companion counts as owned only if its net view is valid and owned by this client, it
        /// is flagged as hired, and its hirer ID equals this player's ID.
        /// </summary>
        private static bool IsOwnedCompanion(Character character, Player player)
        {
            if (!character || !player)
            {
                return false;
            }

            ZNetView netView = character.GetComponent<ZNetView>();
            if (!netView || !netView.IsValid() || !netView.IsOwner())
            {
                return false;
            }

            ZDO zdo = netView.GetZDO();
            if (zdo == null)
            {
                return false;
            }

            return zdo.GetBool(HiredKey, false) &&
                   zdo.GetLong(OwnerKey, 0L) == player.GetPlayerID();
        }

        /// <summary>
        /// Keys are copied first because ReleasePassenger removes entries from _passengers. The
        /// release order numbers the drop spots, alternating left and right.
        /// </summary>
        private static void DisembarkAll()
        {
            Player player = Player.m_localPlayer;

            _removalBuffer.Clear();
            foreach (Character character in _passengers.Keys)
            {
                _removalBuffer.Add(character);
            }

            int passengerIndex = 0;

            foreach (Character character in _removalBuffer)
            {
                ReleasePassenger(character, player, relocate: true, passengerIndex: passengerIndex);
                passengerIndex++;
            }

            _nextPassengerIndex = 0;
        }

        private static void ReleasePassenger(
            Character character,
            Player player,
            bool relocate,
            int passengerIndex = 0)
        {
            // The entry is removed before any checks, so destroyed or no-longer-owned characters
            // never stay registered.
            _passengers.Remove(character);

            if (!character || !player || !IsOwnedCompanion(character, player))
            {
                return;
            }

            if (relocate)
            {
                // If no ground is found, the companion stays where it is but is still released and
                // set to follow.
                if (TryGetDisembarkPosition(player, passengerIndex, out Vector3 destination))
                {
                    MoveCharacter(character, destination);
                    Plugin.Log.LogInfo(
                        "[Dvergr Ship] Relocated on disembark: " +
                        "Dvergr=" + character.name + ", " +
                        string.Format("Destination={0}", destination));
                }
                else
                {
                    Plugin.Log.LogWarning(
                        "[Dvergr Ship] Disembark relocation skipped: " +
                        "Dvergr=" + character.name + ", " +
                        "Reason=No safe ground found");
                }
            }

            MonsterAI monsterAI = character.GetComponent<MonsterAI>();
            if (monsterAI)
            {
                monsterAI.ResetPatrolPoint();
                // Restores following the player, undoing the target that was cleared at boarding.
                monsterAI.SetFollowTarget(player.gameObject);
            }

            Plugin.Log.LogInfo("[Dvergr Ship] Disembarked: Dvergr=" + character.name);
        }

        /// <summary>
        /// Casts down from 5 m above a spot 2 m behind the player. The 15 m ray reaches 10 m below
        /// that height. Triggers, any ship and any character are ignored. The highest remaining hit
        /// wins, and the result is raised 0.1 m.
        /// </summary>
        private static bool TryGetDisembarkPosition(
            Player player,
            int passengerIndex,
            out Vector3 destination)
        {
            destination = Vector3.zero;

            // Even indices land 0.75 m to the player's left and odd ones 0.75 m to the right.
            // Index 2 reuses index 0's spot.
            Vector3 offset =
                (-player.transform.forward * DisembarkDistance) +
                (player.transform.right *
                 ((passengerIndex % 2 == 0 ? -1f : 1f) * PassengerSpacing));

            Vector3 rayOrigin = player.transform.position + offset + Vector3.up * DisembarkRaycastHeight;

            RaycastHit[] hits = Physics.RaycastAll(
                rayOrigin,
                Vector3.down,
                DisembarkRaycastDistance);

            float bestHeight = float.NegativeInfinity;
            bool foundValidHit = false;

            foreach (RaycastHit hit in hits)
            {
                Collider collider = hit.collider;
                if (!collider || collider.isTrigger)
                {
                    continue;
                }

                if (collider.GetComponentInParent<Ship>() != null ||
                    collider.GetComponentInParent<Character>() != null)
                {
                    continue;
                }

                if (hit.point.y <= bestHeight)
                {
                    continue;
                }

                bestHeight = hit.point.y;
                destination = hit.point + Vector3.up * BoardingHeightOffset;
                foundValidHit = true;
            }

            return foundValidHit;
        }

        private static void ClearPassengers()
        {
            // With no local player, DisembarkAll passes null, so ReleasePassenger only drops the
            // entries without moving anyone.
            DisembarkAll();
            _currentShip = null;
            _nextPassengerIndex = 0;
            _nextBoardingCheckTime = 0f;
            _boardingReadyTime = 0f;
            _boardingPending = false;
            _boardingOriginLocalPosition = Vector3.zero;
            _boardingForwardLocalDirection = Vector3.zero;
            _boardingRightLocalDirection = Vector3.zero;
        }
    }
}
