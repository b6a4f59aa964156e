/*
 * Starts a UI drag by recording how far the target's anchored position sits from the pointer,
 * measured in the target parent's local space. Initialize must supply the target before any drag
 * begins.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace HexDvergrAllies.Core.UI
{
    internal sealed partial class DvergrCompanionDragHandler : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        private RectTransform _target;
        private Vector2 _pointerOffset;

        internal void Initialize(RectTransform target)
        {
            _target = target;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // When the pointer can't be mapped into the parent's rectangle plane, the method
            // returns and the previous offset is kept.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _target.parent as RectTransform,
                    eventData.position,
                    eventData.pressEventCamera,
                    out Vector2 pointerPosition))
            {
                return;
            }

            // Example: target at (100, 50) and pointer at (80, 40) give an offset of (20, 10).
            _pointerOffset = _target.anchoredPosition - pointerPosition;
        }
    }
}
