// Stand-in for Unity (UnityEngine.ImageConversionModule): ImageConversion.LoadImage. It holds only what this project
// uses. It reads a PNG's size from its IHDR chunk into the texture; pixels are not decoded.
namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly byte[] s_pngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>False, with the texture unchanged, for data that is not a PNG with a valid IHDR chunk.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length < 33) return false;
            for (int i = 0; i < s_pngSignature.Length; i++)
                if (data[i] != s_pngSignature[i]) return false;

            // The first chunk must be IHDR, 13 bytes long: width and height (big-endian), then five more bytes.
            if (ReadUInt32(data, 8) != 13) return false;
            if (data[12] != (byte)'I' || data[13] != (byte)'H' || data[14] != (byte)'D' || data[15] != (byte)'R')
                return false;
            uint width = ReadUInt32(data, 16);
            uint height = ReadUInt32(data, 20);
            if (width == 0 || height == 0 || width > int.MaxValue || height > int.MaxValue) return false;
            return tex.Reinitialize((int)width, (int)height);
        }

        private static uint ReadUInt32(byte[] data, int offset) =>
            (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
    }
}
