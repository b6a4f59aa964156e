// Stand-in for Unity (UnityEngine): RectTransform, CanvasGroup, Camera, RectTransformUtility and GUILayout. It
// holds only what this project uses. Layout is data: anchors, pivot, size and offsets keep Unity's relations;
// nothing is laid out or drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        private Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_sizeDelta = new Vector2(100f, 100f);
        private Vector2 m_anchoredPosition = Vector2.zero;

        internal RectTransform()
        {
        }

        internal RectTransform CopyRect() => new RectTransform
        {
            m_anchorMin = m_anchorMin,
            m_anchorMax = m_anchorMax,
            m_pivot = m_pivot,
            m_sizeDelta = m_sizeDelta,
            m_anchoredPosition = m_anchoredPosition
        };

        public Vector2 anchorMin
        {
            get => m_anchorMin;
            set => m_anchorMin = value;
        }

        public Vector2 anchorMax
        {
            get => m_anchorMax;
            set => m_anchorMax = value;
        }

        public Vector2 pivot
        {
            get => m_pivot;
            set => m_pivot = value;
        }

        public Vector2 sizeDelta
        {
            get => m_sizeDelta;
            set => m_sizeDelta = value;
        }

        public Vector2 anchoredPosition
        {
            get => m_anchoredPosition;
            set => m_anchoredPosition = value;
        }

        public Vector2 offsetMin
        {
            get => m_anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                m_sizeDelta -= offset;
                m_anchoredPosition += Vector2.Scale(offset, Vector2.one - m_pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => m_anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                m_sizeDelta += offset;
                m_anchoredPosition += Vector2.Scale(offset, m_pivot);
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public class Camera : Behaviour
    {
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The screen point in the rect's local space. With no camera (an overlay canvas), screen space is the
        /// canvas's world space, so the point is taken through the rect's inverse transform.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam,
            out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            Vector3 local = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            localPoint = new Vector2(local.x, local.y);
            return true;
        }
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUILayout
    {
        private static readonly List<string> s_queuedClicks = new List<string>();

        internal static void QueueClick(string label) => s_queuedClicks.Add(label ?? string.Empty);

        /// <summary>True once for each click the host queued on this label (GameLoop.ClickGuiButton).</summary>
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            int index = s_queuedClicks.IndexOf(text ?? string.Empty);
            if (index < 0) return false;
            s_queuedClicks.RemoveAt(index);
            return true;
        }
    }
}
