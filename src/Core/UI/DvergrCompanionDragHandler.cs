/*
 * Moves a UI element with the pointer while it is dragged. Each drag event maps the screen
 * position into the parent's local space and places the target there, shifted by _pointerOffset.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace HexDvergrAllies.Core.UI
{
    internal sealed partial class DvergrCompanionDragHandler : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        public void OnDrag(PointerEventData eventData)
        {
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _target.parent as RectTransform,
                eventData.position,
                eventData.pressEventCamera,
                out Vector2 localPoint))
            {
                // If the point cannot be mapped onto the parent's rectangle plane, the element
                // stays where it was for this event.
                return;
            }

            _target.anchoredPosition = localPoint + _pointerOffset;
        }
    }
}
