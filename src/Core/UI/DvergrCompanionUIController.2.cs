using HexDvergrAllies.Core.Companions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HexDvergrAllies.Core.UI
{
    /// <summary>
    /// Owns the single companion window. It is built on first use from the inventory crafting
    /// panel's art and refreshed by Update while open.
    /// </summary>
    internal static partial class DvergrCompanionUIController
    {
        /// <summary>
        /// Set by any typing in the name field. It stops the refresh from overwriting text the
        /// player is editing.
        /// </summary>
        private static bool _nameEdited;

        internal static void Toggle()
        {
            if (IsVisible)
            {
                Close();
                return;
            }

            // The window does not open over other menus, the console or the map. Closing is always
            // allowed.
            if (Menu.IsVisible() ||
                InventoryGui.IsVisible() ||
                StoreGui.IsVisible() ||
                TextInput.IsVisible() ||
                Console.IsVisible() ||
                Minimap.IsOpen())
            {
                return;
            }

            Open();
        }

        private static void ToggleCompanionMode()
        {
            var player = Player.m_localPlayer;

            if (!DvergrCompanionManager
                    .TryGetHiredCompanionZDO(
                        player,
                        out ZDO companionZDO))
            {
                return;
            }

            DvergrCompanionModeManager.RequestRemoteToggleMode(player);
            // Disabled only until the next RefreshCompanionInfo, which turns it back on while a
            // companion exists.
            _modeButton.interactable = false;
        }
    }
}
