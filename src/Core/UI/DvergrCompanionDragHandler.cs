using UnityEngine;
using UnityEngine.EventSystems;

namespace HexDvergrAllies.Core.UI
{
    /// <summary>
    /// Dragging this object moves _target instead of itself. Pointer positions are mapped into the
    /// parent's local space, the same space anchoredPosition uses.
    /// </summary>
    internal sealed class DvergrCompanionDragHandler : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        private RectTransform _target;
        private Vector2 _pointerOffset;

        internal void Initialize(RectTransform target)
        {
            _target = target;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _target.parent as RectTransform,
                eventData.position,
                eventData.pressEventCamera,
                out Vector2 localPoint))
            {
                return;
            }

            // Keeps the grab point under the cursor. With the panel at (0,0) and the pointer at
            // (30,-10), the offset is (-30,10), so the panel does not jump.
            _pointerOffset = _target.anchoredPosition - localPoint;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _target.parent as RectTransform,
                eventData.position,
                eventData.pressEventCamera,
                out Vector2 localPoint))
            {
                return;
            }

            _target.anchoredPosition = localPoint + _pointerOffset;
        }
    }
}
