using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using UnityEngine;

namespace HexDvergrAllies.Core.UI
{
    /// <summary>
    /// Checked each frame for the local player only. The mode message is shown only once the
    /// companion's stored mode actually changes.
    /// </summary>
    internal static class DvergrCompanionShortcutManager
    {
        private static ZDOID _pendingModeCompanion;
        private static DvergrCompanionMode? _pendingMode;
        private static float _modeMessageDeadline;
        private static readonly FastInvokeHandler TakeInputHandler =
            MethodInvoker.GetHandler(AccessTools.Method(typeof(Player), "TakeInput"));

        internal static void Update(Player player)
        {
            if (!player || player != Player.m_localPlayer)
            {
                return;
            }

            // A pending toggle is confirmed only if the companion id and its stored mode both
            // match. If neither happens within 5 seconds, it is dropped silently.
            if (_pendingMode.HasValue)
            {
                if (DvergrCompanionManager.TryGetHiredCompanionZDO(player, out ZDO pendingZDO) &&
                    pendingZDO.m_uid == _pendingModeCompanion &&
                    DvergrCompanionState.GetMode(pendingZDO) == _pendingMode.Value)
                {
                    player.Message(
                        MessageHud.MessageType.Center,
                        _pendingMode.Value == DvergrCompanionMode.Sentry
                            ? "Sentry mode activated."
                            : "Companion mode activated.");
                    _pendingMode = null;
                }
                else if (Time.time >= _modeMessageDeadline)
                {
                    _pendingMode = null;
                }
            }

            // Hotkeys are ignored while text input is open, so typed characters do not trigger
            // them.
            if (TextInput.IsVisible())
            {
                return;
            }

            if (HexDvergrAlliesConfiguration.CompanionUIShortcut.Value.IsDown())
            {
                DvergrCompanionUIController.Toggle();
            }

            // TakeInput is private on Player, so it is called through a cached Harmony handler.
            // When it returns false, only the window toggle above still works.
            if (!(bool)TakeInputHandler(player))
            {
                return;
            }

            if (HexDvergrAlliesConfiguration.CompanionSentryShortcut.Value.IsDown() &&
                DvergrCompanionManager.TryGetHiredCompanionZDO(player, out ZDO companionZDO))
            {
                _pendingModeCompanion = companionZDO.m_uid;
                // The expected mode is the opposite of the current one, captured before the
                // request is sent.
                _pendingMode = DvergrCompanionState.GetMode(companionZDO) == DvergrCompanionMode.Sentry
                    ? DvergrCompanionMode.Companion
                    : DvergrCompanionMode.Sentry;
                _modeMessageDeadline = Time.time + 5.0f;
                DvergrCompanionModeManager.RequestRemoteToggleMode(player);
            }

            if (HexDvergrAlliesConfiguration.CompanionRecallShortcut.Value.IsDown())
            {
                // Clears any pending mode message so it cannot appear after a recall.
                _pendingMode = null;
                DvergrCompanionRecallManager.RequestRemoteRecall(player);
            }
        }
    }
}
