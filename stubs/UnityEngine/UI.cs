// Stand-in for Unity (UnityEngine.UI): graphics, images, buttons and outline effects. It holds only what this
// project uses. Everything is data; nothing is drawn. A click is onClick.Invoke().
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;

        public virtual bool raycastTarget { get; set; } = true;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        /// <summary>
        /// Unity's Image.Type also has Tiled and Filled; this stub has only Simple and Sliced.
        /// </summary>
        public enum Type
        {
            Simple = 0,
            Sliced = 1
        }

        public Sprite sprite { get; set; }

        public Type type { get; set; } = Type.Simple;

        public bool preserveAspect { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;

        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);

        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);

        public bool useGraphicAlpha { get; set; } = true;
    }

    public class Outline : Shadow
    {
    }
}
