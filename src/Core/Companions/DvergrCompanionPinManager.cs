using System.Reflection;
using HarmonyLib;
using HexDvergrAllies.Assets;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    /// <summary>
    /// Client-only map pin for valid companion ZDOs. No RPCs and no shared ZDO writes.
    /// </summary>
    internal sealed class DvergrCompanionPinManager : MonoBehaviour
    {
        /// <summary>
        /// Pin work runs at most four times per second, since a map marker does not need per-frame
        /// updates.
        /// </summary>
        private const float UpdateInterval = 0.25f;
        private static readonly FieldInfo PinUpdateRequiredField =
            AccessTools.Field(typeof(Minimap), "m_pinUpdateRequired");

        private Minimap.PinData _pin;
        private Minimap _minimap;
        private ZDOID _companionId = ZDOID.None;
        private float _nextUpdateTime;

        private void Update()
        {
            if (Time.time < _nextUpdateTime)
            {
                return;
            }

            _nextUpdateTime = Time.time + UpdateInterval;
            var player = Player.m_localPlayer;
            var minimap = Minimap.instance;
            // A new Minimap instance does not hold the old pin, so the reference is dropped
            // without calling RemovePin on it.
            if (_minimap != minimap) { _pin = null; _minimap = minimap; _companionId = ZDOID.None; }
            if (!player || !minimap || ZDOMan.instance == null) { RemovePin(); return; }
            if (!DvergrCompanionManager.TryGetHiredCompanionId(player, out var companionId))
            {
                RemovePin();
                return;
            }

            // Switching to another companion removes the old pin first, so at most one pin exists.
            if (_companionId != companionId)
            {
                RemovePin();
                _companionId = companionId;
            }

            var companionZdo = ZDOMan.instance.GetZDO(companionId);
            if (companionZdo == null)
            {
                // Wait for the ZDO to load instead of removing the pin.
                return;
            }

            var position = companionZdo.GetPosition();

            if (_pin == null)
            {
                // Use the Ping pin type with the companion portrait as icon.
                _pin = minimap.AddPin(position, Minimap.PinType.Ping, "Dvergr", false, false, 0L, default(Splatform.PlatformUserID));
                _pin.m_icon = AssetHelper.DvergrPortrait;
                // Setting the minimap's private flag makes it redraw pins, so the new pin and its
                // icon show up.
                PinUpdateRequiredField.SetValue(minimap, true);
                return;
            }

            // The 0.01 threshold is squared, so moves under 0.1 units cause no refresh.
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
            _companionId = ZDOID.None;
        }

        private void OnDestroy()
        {
            RemovePin();
        }
    }
}
