// Stand-in for Unity's ImageConversion module (UnityEngine.ImageConversionModule): LoadImage decodes through
// StbImageSharp. A PNG holds its rows top-down and a texture bottom-up (as Png.Encode writes them), so rows flip.
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (System.Exception) { return false; }
            int w = image.Width, h = image.Height;
            var pixels = new Color32[w * h];
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    var i = ((h - 1 - y) * w + x) * 4;
                    pixels[y * w + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            tex.Reinitialize(w, h);
            tex.SetPixels32(pixels);
            tex.Apply();
            return true;
        }
    }
}
