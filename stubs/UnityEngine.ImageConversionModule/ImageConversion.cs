// Stand-in for the engine's image conversion module (UnityEngine.ImageConversionModule.dll). The
// renderer is not rebuilt, so a PNG only sizes the texture from its header; no pixels are decoded.
namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly byte[] _signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Signature, then the IHDR chunk: length, type, width and height (big-endian).
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < _signature.Length; i++)
                if (data[i] != _signature[i]) return false;
            return tex.Reinitialize(ReadInt(data, 16), ReadInt(data, 20));
        }

        private static int ReadInt(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
    }
}
