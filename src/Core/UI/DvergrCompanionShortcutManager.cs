/*
 * Handles the local player's per-frame companion shortcuts: toggling the companion window,
 * requesting a mode toggle and requesting a recall. After a mode toggle it records which companion
 * and which mode it expects. On later frames it shows a center message once that companion's
 * synced ZDO reports the mode, and gives up silently after five seconds. The three static fields
 * hold this single outstanding expectation between frames.
 */
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.HexLocalization;
using UnityEngine;

namespace HexDvergrAllies.Core.UI
{
    internal static partial class DvergrCompanionShortcutManager
    {
        /// <summary>
        /// Tracks at most one awaited mode change; a null _pendingMode means nothing is awaited,
        /// and a new toggle overwrites the previous one.
        /// </summary>
        private static ZDOID _pendingModeCompanion;
        private static DvergrCompanionMode? _pendingMode;
        private static float _modeMessageDeadline;

        internal static void Update(Player player)
        {
            if (!player || player != Player.m_localPlayer)
                return;

            // The message appears only when the synced ZDO matches, so a request that never takes
            // effect shows nothing. Example: a press at Time.time 10 waits for the ZDO mode to
            // change until 15, then the expectation is dropped.
            if (_pendingMode.HasValue)
            {
                if (DvergrCompanionManager.TryGetHiredCompanionZDO(player, out ZDO hiredCompanion) &&
                    hiredCompanion.m_uid == _pendingModeCompanion &&
                    DvergrCompanionState.GetMode(hiredCompanion) == _pendingMode.Value)
                {
                    player.Message(MessageHud.MessageType.Center,
                        _pendingMode.Value == DvergrCompanionMode.Sentry
                            ? HexLocalizationManager.Localize("$hex_dvergr_sentry_activated")
                            : HexLocalizationManager.Localize("$hex_dvergr_companion_activated"));
                    _pendingMode = null;
                }
                else if (Time.time >= _modeMessageDeadline)
                {
                    _pendingMode = null;
                }
            }

            // While a text box is open, no shortcut is read, so typing a companion name does not
            // fire them; the pending-mode check above still runs.
            if (TextInput.IsVisible())
                return;

            if (HexDvergrAlliesConfiguration.CompanionUIShortcut.Value.IsDown())
                DvergrCompanionUIController.Toggle();

            // Player.TakeInput is private and is called through the Harmony invoker, whose boxed
            // result is cast back to bool. The window toggle above is read before this gate, so it
            // does not depend on TakeInput.
            if (!(bool)TakeInputHandler(player))
                return;

            if (HexDvergrAlliesConfiguration.CompanionSentryShortcut.Value.IsDown() &&
                DvergrCompanionManager.TryGetHiredCompanionZDO(player, out ZDO companion))
            {
                _pendingModeCompanion = companion.m_uid;
                // The expected mode is the opposite of the mode read from the ZDO before the
                // request is sent.
                _pendingMode = DvergrCompanionState.GetMode(companion) == DvergrCompanionMode.Sentry
                    ? DvergrCompanionMode.Companion
                    : DvergrCompanionMode.Sentry;
                _modeMessageDeadline = Time.time + 5f;
                DvergrCompanionModeManager.RequestRemoteToggleMode(player);
            }

            if (HexDvergrAlliesConfiguration.CompanionRecallShortcut.Value.IsDown())
            {
                // A recall discards any awaited mode message.
                _pendingMode = null;
                DvergrCompanionRecallManager.RequestRemoteRecall(player);
            }
        }

        private static readonly HarmonyLib.FastInvokeHandler TakeInputHandler =
            HarmonyLib.MethodInvoker.GetHandler(
                HarmonyLib.AccessTools.Method(typeof(Player), "TakeInput"));
    }
}
