/*
 * Moves the local player's hired Dvergr companions onto the ship the player stands on, and puts
 * them back ashore when the player leaves or changes ship. Update runs each call: it detects a
 * ship change, waits BoardingDelay seconds, and records the player's position and facing in the
 * ship's local space. It then boards nearby owned companions once, and again every
 * BoardingCheckInterval seconds. Boarded companions are tracked in a dictionary keyed by
 * character, each with its ship and a local seat taken from a running index. On leaving, every
 * passenger is released near the player and its AI is set to follow the player again.
 */
using System;
using System.Collections.Generic;
using HexDvergrAllies.Core;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions;

/// <summary>
/// Keeps owned Dvergr companions attached to the ship that the local player is standing
/// on.
/// </summary>
internal static partial class DvergrCompanionShipManager
{
    /// <summary>
    /// These are the same strings as DvergrCompanionState's HiredKey and OwnerKey, so both read the
    /// same ZDO values.
    /// </summary>
    private const string HiredKey = "HexDvergr_IsHired";
    private const string OwnerKey = "HexDvergr_HiredBy";
    /// <summary>
    /// Companions farther than this many units from the player when a boarding check runs stay
    /// ashore until a later check finds them in range.
    /// </summary>
    private const float BoardingRange = 30.0f;
    private const float BoardingDelay = 1.0f;
    private const float BoardingCheckInterval = 1.0f;
    private const float PassengerSpacing = 0.75f;
    private const float PassengerRowSpacing = 0.75f;
    private const float PassengerBowOffset = 5.0f;
    private const float BoardingHeightOffset = 0.1f;
    private const float PositionCorrectionDistance = 0.15f;
    private const float DisembarkDistance = 2.0f;
    private const float DisembarkRaycastHeight = 5.0f;
    private const float DisembarkRaycastDistance = 15.0f;

    /// <summary>
    /// A companion already present here is never boarded again, which also keeps the Add call below
    /// from hitting a duplicate key.
    /// </summary>
    private static readonly Dictionary<Character, PassengerState> _passengers =
        new Dictionary<Character, PassengerState>();
    /// <summary>
    /// This reused snapshot of the keys lets DisembarkAll remove entries from _passengers while it
    /// loops, without changing the collection being enumerated.
    /// </summary>
    private static readonly List<Character> _removalBuffer = new List<Character>();
    private static Ship _currentShip;
    private static float _nextBoardingCheckTime;
    private static float _boardingReadyTime;
    /// <summary>
    /// The next seat number only grows while the player is on one ship and resets to zero on a ship
    /// change; RemoveCharacter does not lower it, so freed seats are not reused.
    /// </summary>
    private static int _nextPassengerIndex;
    private static bool _boardingPending;
    /// <summary>
    /// These hold the player's position and facing in ship-local space, captured once per boarding.
    /// Seat placement uses only the y of the origin.
    /// </summary>
    private static Vector3 _boardingOriginLocalPosition;
    private static Vector3 _boardingForwardLocalDirection;
    private static Vector3 _boardingRightLocalDirection;

    internal static bool IsPassenger(Character character)
    {
        return character
            && _passengers.ContainsKey(character);
    }

    internal static void Update()
    {
        Player player = Player.m_localPlayer;

        // With no local player, the update stops here after ClearPassengers, so no ship change or
        // boarding is handled.
        if (!player)
        {
            ClearPassengers();

            return;
        }

        Ship ship = Ship.GetLocalShip();

        // A ship change also covers leaving a ship (ship becomes null). The old passengers are
        // released and placed ashore before the new ship is tracked, and seat numbering starts
        // again at zero. Compared by reference, since a destroyed ship equals null to Unity.
        if (!ReferenceEquals(ship, _currentShip))
        {
            DisembarkAll();
            _currentShip = ship;
            _nextPassengerIndex = 0;
            _nextBoardingCheckTime = 0.0f;
            _boardingPending = false;
            _boardingReadyTime = 0.0f;

            if (_currentShip)
            {
                _boardingPending = true;
                // For example, entering a ship at Time.time 100 means the position is captured and
                // the first boarding happens at 101, not at the moment of stepping aboard.
                _boardingReadyTime = Time.time + BoardingDelay;

                HexLog.LogInfo(
                    $"[Dvergr Ship] Player entered ship: " +
                    $"Ship={_currentShip.name}, " +
                    $"BoardingDelay={BoardingDelay:F2}s, " +
                    $"InitialPlayerPosition={player.transform.position}");
            }
        }

        if (!_currentShip)
        {
            return;
        }

        // The first boarding pass runs right after the capture. Later passes run every
        // BoardingCheckInterval seconds and pick up companions who came into range after the first
        // pass.
        if (_boardingPending)
        {
            if (Time.time < _boardingReadyTime)
            {
                return;
            }

            CaptureBoardingPosition(player, _currentShip);
            _boardingPending = false;

            HexLog.LogInfo(
                $"[Dvergr Ship] Boarding delay completed: " +
                $"Ship={_currentShip.name}, " +
                $"PlayerPosition={player.transform.position}");

            BoardCompanions(player, _currentShip);
            _nextBoardingCheckTime = Time.time + BoardingCheckInterval;
        }
        else if (Time.time >= _nextBoardingCheckTime)
        {
            BoardCompanions(player, _currentShip);
            _nextBoardingCheckTime = Time.time + BoardingCheckInterval;
        }

        // This runs on every call once a ship is tracked, but not during the boarding delay,
        // because those calls return above.
        UpdatePassengers(player);
    }

    internal static void RemoveCharacter(
        Character character)
    {
        // This only stops tracking: the character is not moved and its AI is not changed.
        _passengers.Remove(character);
    }

    private static void CaptureBoardingPosition(
        Player player,
        Ship ship)
    {
        // The position is stored in ship-local space so it stays valid as the ship moves and
        // turns.
        _boardingOriginLocalPosition = ship.transform.InverseTransformPoint(player.transform.position);
        _boardingForwardLocalDirection = ship.transform.InverseTransformDirection(player.transform.forward);
        _boardingRightLocalDirection = ship.transform.InverseTransformDirection(player.transform.right);
        // Setting y to zero removes pitch and roll. If the player faces almost straight up or
        // down, the flattened vector is near zero, and it falls back to the ship's own axis
        // instead of normalizing a tiny vector.
        _boardingForwardLocalDirection.y = 0.0f;
        _boardingRightLocalDirection.y = 0.0f;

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

        HexLog.LogInfo(
            $"[Dvergr Ship] Boarding reference captured: " +
            $"Ship={ship.name}, " +
            $"LocalPosition={_boardingOriginLocalPosition}, " +
            $"LocalForward={_boardingForwardLocalDirection}, " +
            $"LocalRight={_boardingRightLocalDirection}");
    }

    private static void BoardCompanions(
        Player player,
        Ship ship)
    {
        // A companion boards only if it is hired by this player, its network object is owned by
        // this client, it is not in sentry mode, it is not already aboard, and it is within
        // BoardingRange.
        foreach (Character character in Character.GetAllCharacters())
        {
            if (!IsOwnedCompanion(character, player)
                || DvergrCompanionSentryMode.IsActive(character)
                || _passengers.ContainsKey(character))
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

            // The index is read before the increment below, so the first companion on a ship gets
            // seat 0.
            int passengerIndex = _nextPassengerIndex;

            Vector3 localPosition = GetPassengerLocalPosition(passengerIndex);
            Vector3 position = ship.transform.TransformPoint(localPosition);

            MonsterAI monsterAI =
                character.GetComponent<MonsterAI>();

            // Follow target, patrol point and movement are cleared so the AI does not carry on
            // with its old orders after being moved to the seat.
            if (monsterAI)
            {
                monsterAI.SetFollowTarget(null);
                monsterAI.ResetPatrolPoint();
                monsterAI.StopMoving();
            }

            _passengers.Add(
                character,
                new PassengerState
                {
                    Ship = ship,
                    LocalPosition = localPosition
                });

            MoveCharacter(character, position);

            _nextPassengerIndex++;

            HexLog.LogInfo(
                $"[Dvergr Ship] Boarded: " +
                $"Dvergr={character.name}, " +
                $"Ship={ship.name}, " +
                $"Position={position}, " +
                $"LocalPosition={localPosition}, " +
                $"PassengerIndex={passengerIndex}, " +
                $"Distance={distance:F2}");
        }
    }

    private static Vector3 GetPassengerLocalPosition(
        int passengerIndex)
    {
        // Seats alternate left and right, and each row sits 0.75 lower in local z. Index 0 gives
        // (-0.75, y, 5.0), index 1 gives (0.75, y, 5.0), index 2 gives (-0.75, y, 4.25) and index
        // 3 gives (0.75, y, 4.25). The x and z values are fixed ship-local values, not relative to
        // the player; y is the captured origin height plus 0.1.
        int seat = passengerIndex % 2;
        int row = passengerIndex / 2;

        float side = seat == 0
            ? -PassengerSpacing
            : PassengerSpacing;

        float bow = PassengerBowOffset
                    - (PassengerRowSpacing * row);

        return new Vector3(
            side,
            _boardingOriginLocalPosition.y + BoardingHeightOffset,
            bow);
    }

    private static void MoveCharacter(
        Character character,
        Vector3 position)
    {
        Rigidbody rigidbody =
            character.GetComponent<Rigidbody>();

        // With a rigidbody, velocities are zeroed and the physics position is set, so the
        // companion keeps no momentum from before the move. Without one, the transform is moved
        // directly.
        if (rigidbody)
        {
            rigidbody.linearVelocity = Vector3.zero;
            rigidbody.angularVelocity = Vector3.zero;
            rigidbody.position = position;
        }
        else
        {
            character.transform.position = position;
        }
    }

    private static bool IsOwnedCompanion(
        Character character,
        Player player)
    {
        if (!character
            || !player)
        {
            return false;
        }

        ZNetView view =
            character.GetComponent<ZNetView>();

        // Only the client that owns the character's network object acts on it, so other clients
        // never board or move companions they do not control.
        if (!view
            || !view.IsValid()
            || !view.IsOwner())
        {
            return false;
        }

        ZDO zdo = view.GetZDO();

        if (zdo == null)
        {
            return false;
        }

        // A companion counts as owned only when it is hired and its stored owner ID equals this
        // player's ID.
        return zdo.GetBool(
                   HiredKey,
                   false)
               && zdo.GetLong(
                   OwnerKey,
                   0)
               == player.GetPlayerID();
    }

    private static void DisembarkAll()
    {
        // The player may be null here, in which case ReleasePassenger only removes each entry,
        // without moving the companion or changing its AI.
        Player player = Player.m_localPlayer;
        _removalBuffer.Clear();

        foreach (Character character
                 in _passengers.Keys)
        {
            _removalBuffer.Add(character);
        }

        int passengerIndex = 0;

        // Passengers are numbered 0, 1, 2 and so on in dictionary order. Only the parity of the
        // number matters for placement, so companions with indices 0 and 2 are given the same
        // spot.
        foreach (Character character
                 in _removalBuffer)
        {
            ReleasePassenger(
                character,
                player,
                true,
                passengerIndex);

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
        // The entry is removed first so it is dropped even when the character is gone or no longer
        // owned and the method returns early.
        _passengers.Remove(character);

        if (!character
            || !player
            || !IsOwnedCompanion(character, player))
        {
            return;
        }

        if (relocate)
        {
            // If no ground is found, the companion stays where it is but still gets the player as
            // its follow target.
            if (TryGetDisembarkPosition(
                    player,
                    passengerIndex,
                    out Vector3 destination))
            {
                MoveCharacter(character, destination);

                HexLog.LogInfo(
                    $"[Dvergr Ship] Relocated on disembark: " +
                    $"Dvergr={character.name}, " +
                    $"Destination={destination}");
            }
            else
            {
                HexLog.LogWarning(
                    $"[Dvergr Ship] Disembark relocation skipped: " +
                    $"Dvergr={character.name}, " +
                    $"Reason=No safe ground found");
            }
        }

        MonsterAI monsterAI =
            character.GetComponent<MonsterAI>();

        if (monsterAI)
        {
            monsterAI.ResetPatrolPoint();
            monsterAI.SetFollowTarget(
                player.gameObject);
        }

        HexLog.LogInfo(
            $"[Dvergr Ship] Disembarked: " +
            $"Dvergr={character.name}");
    }

    private static bool TryGetDisembarkPosition(
        Player player,
        int passengerIndex,
        out Vector3 destination)
    {
        destination = Vector3.zero;

        // The sample point is 2 units behind the player, and 0.75 to the left for even indices or
        // to the right for odd ones; for example, index 1 gives position + 0.75*right - 2*forward.
        Vector3 side =
            player.transform.right
            * (((passengerIndex % 2) == 0 ? -1.0f : 1.0f)
               * PassengerSpacing);

        Vector3 backward =
            -player.transform.forward
            * DisembarkDistance;

        Vector3 sample =
            player.transform.position
            + side
            + backward;

        // The ray starts 5 units above the sample and reaches 15 units down, so ground from 5
        // above to 10 below the sample can be found.
        RaycastHit[] hits =
            Physics.RaycastAll(
                sample + Vector3.up * DisembarkRaycastHeight,
                Vector3.down,
                DisembarkRaycastDistance);

        float highestGround =
            float.NegativeInfinity;

        bool found = false;

        foreach (RaycastHit hit in hits)
        {
            Collider collider = hit.collider;

            // Trigger colliders, any collider on a ship and any collider on a character are
            // skipped, so the chosen point is never on the boat or on a character.
            if (!collider
                || collider.isTrigger
                || collider.GetComponentInParent<Ship>()
                || collider.GetComponentInParent<Character>())
            {
                continue;
            }

            // RaycastAll returns hits in no guaranteed order, so the highest qualifying hit is
            // tracked explicitly.
            if (hit.point.y <= highestGround)
            {
                continue;
            }

            highestGround = hit.point.y;
            // The destination is set 0.1 units above the hit so the companion starts just above
            // the surface, not inside it.
            destination =
                hit.point + Vector3.up * BoardingHeightOffset;
            found = true;
        }

        return found;
    }
}
