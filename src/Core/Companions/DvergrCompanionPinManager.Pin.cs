/*
 * Keeps one minimap pin on the local player's hired Dvergr and checks it at most once per
 * UpdateInterval. Update creates the pin and moves it when the companion's ZDO position changes.
 * It removes the pin when there is no player, minimap, ZDO manager or hire, and replaces it when
 * the hire points to a different companion.
 */
using System.Reflection;
using HarmonyLib;
using HexDvergrAllies.Assets;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    internal sealed partial class DvergrCompanionPinManager : MonoBehaviour
    {
        /// <summary>
        /// Setting this private Minimap flag through reflection makes the map redraw after pin
        /// changes.
        /// </summary>
        private static readonly FieldInfo PinUpdateRequiredField =
            AccessTools.Field(typeof(Minimap), "m_pinUpdateRequired");

        private Minimap.PinData _pin;
        private Minimap _minimap;
        private ZDOID _companionId = ZDOID.None;
        private float _nextUpdateTime;

        private void Update()
        {
            if (Time.time < _nextUpdateTime) { return; }

            _nextUpdateTime = Time.time + UpdateInterval;

            Player player = Player.m_localPlayer;
            Minimap minimap = Minimap.instance;

            // A new Minimap instance means the old pin belonged to a discarded map, so the
            // reference is dropped rather than removed.
            if (_minimap != minimap)
            {
                _pin = null;
                _minimap = minimap;
                _companionId = ZDOID.None;
            }

            if (!player ||
                !minimap ||
                ZDOMan.instance == null)
            {
                RemovePin();
                return;
            }

            if (!DvergrCompanionManager.TryGetHiredCompanionId(player, out ZDOID companionId))
            {
                RemovePin();
                return;
            }

            if (_companionId != companionId)
            {
                RemovePin();
                _companionId = companionId;
            }

            ZDO companion = ZDOMan.instance.GetZDO(companionId);
            // If the ZDO isn't loaded, the existing pin stays at its last position.
            if (companion == null) { return; }

            Vector3 position = companion.GetPosition();

            if (_pin == null)
            {
                _pin = minimap.AddPin(
                    position,
                    Minimap.PinType.Ping,
                    "Dvergr",
                    false,
                    false);

                _pin.m_icon = AssetHelper.DvergrPortrait;
                PinUpdateRequiredField.SetValue(minimap, true);
                // Returns after creating the pin, since the new pin is already placed at the
                // companion's position.
                return;
            }

            // The pin moves only when the shift is more than 0.1 units, which is 0.01 squared.
            if ((_pin.m_pos - position).sqrMagnitude > 0.01f)
            {
                _pin.m_pos = position;
                PinUpdateRequiredField.SetValue(minimap, true);
            }
        }

        private void RemovePin()
        {
            if (_pin != null && _minimap != null)
            {
                _minimap.RemovePin(_pin);
            }

            _pin = null;
            // Clearing the ID makes the next Update treat the companion as new.
            _companionId = ZDOID.None;
        }

        private void OnDestroy()
        {
            RemovePin();
        }
    }
}
