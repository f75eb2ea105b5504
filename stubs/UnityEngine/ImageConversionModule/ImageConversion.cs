// Stand-in for Unity's image conversion module (UnityEngine.ImageConversion): reads a PNG's size from its IHDR and gives the texture blank pixels.
namespace UnityEngine
{
    public static class ImageConversion
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static int BigEndian(byte[] d, int at) => (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length < 24) return false;
            // A JPG gives false in this stub, unlike Unity, whose LoadImage also decodes JPG data.
            for (int i = 0; i < Signature.Length; i++) if (data[i] != Signature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = BigEndian(data, 16), h = BigEndian(data, 20);
            if (w <= 0 || h <= 0) return false;
            tex.Reinitialize(w, h);
            tex.Apply(true, markNonReadable);
            return true;
        }
    }
}
