/*
 * Keeps companions that ride a ship fixed at their recorded spots on it, and drops those that no
 * longer belong aboard. UpdatePassengers checks each entry in _passengers, collects the failures
 * in _removalBuffer and releases them only after the walk ends. ClearPassengers disembarks
 * everyone, then resets the current ship and all boarding progress.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    internal static partial class DvergrCompanionShipManager
    {
        private sealed class PassengerState
        {
            internal Ship Ship;
            /// <summary>
            /// Held in the ship's local space, so TransformPoint yields a world spot that follows
            /// the ship as it moves and turns.
            /// </summary>
            internal Vector3 LocalPosition;
        }

        private static void UpdatePassengers(Player player)
        {
            _removalBuffer.Clear();

            foreach (KeyValuePair<Character, PassengerState> pair in _passengers)
            {
                Character character = pair.Key;
                PassengerState state = pair.Value;

                // An entry is dropped when the character or ship is gone, the ship is no longer
                // the current one, or IsOwnedCompanion rejects it for this player.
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

                // Large drift snaps the character back, while small drift is left in place with
                // its velocity zeroed so it cannot slide off.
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

        private static void ClearPassengers()
        {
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
