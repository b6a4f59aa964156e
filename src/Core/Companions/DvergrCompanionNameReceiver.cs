/*
 * Lets a text input dialog show and edit a companion's name: GetText reads the current name and
 * SetText forwards the entered text as a rename request from the local player, after Initialize
 * has set the character.
 */
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    internal partial class DvergrCompanionNameReceiver : MonoBehaviour, TextReceiver
    {
        private Character _character;

        internal void Initialize(Character character)
        {
            _character = character;
        }

        public string GetText()
        {
            return DvergrCompanionNameManager.GetCompanionName(_character);
        }

        public void SetText(string text)
        {
            DvergrCompanionNameManager.RequestRename(Player.m_localPlayer, _character, text);
        }
    }
}
