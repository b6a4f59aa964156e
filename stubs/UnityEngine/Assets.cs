// Stand-in for Unity (UnityEngine): textures, sprites and text assets. It holds only what this project uses; a
// texture is its size (pixels are not kept), a sprite its texture and rect.
namespace UnityEngine
{
    public class Texture : Object
    {
        internal int m_width;
        internal int m_height;

        public virtual int width => m_width;

        public virtual int height => m_height;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            m_width = width;
            m_height = height;
        }

        /// <summary>Used by ImageConversion.LoadImage, which gives the texture the decoded image's size.</summary>
        public bool Reinitialize(int width, int height)
        {
            m_width = width;
            m_height = height;
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite(Texture2D texture, Rect rect, Vector2 pivot)
        {
            this.texture = texture;
            this.rect = rect;
        }

        public Texture2D texture { get; }

        public Rect rect { get; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite(texture, rect, pivot);
    }

    public class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text ?? string.Empty;
        }

        public string text { get; }

        public override string ToString() => text;
    }
}
