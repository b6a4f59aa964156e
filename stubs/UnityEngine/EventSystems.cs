// Stand-in for Unity (UnityEngine.EventSystems): the drag handler interfaces and pointer event data. It holds only
// what this project uses. There is no event system that raises events; a host calls the handlers itself.
namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class BaseEventData
    {
    }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position { get; set; }

        public Camera pressEventCamera { get; set; }
    }
}
