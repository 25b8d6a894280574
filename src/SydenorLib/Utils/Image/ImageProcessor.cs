/*
 * Reads the texture's pixels, box-filters them into a new buffer of the target size and writes
 * that buffer back into the same texture.
 */
using UnityEngine;

namespace SydenorLib.Utils.Image
{
    public static class ImageProcessor
    {
        /// <summary>
        /// Shrinks <paramref name="texture"/> in place, keeping its aspect ratio, so that its longer side is
        /// <paramref name="maxSize"/>; each new pixel is the average of the source pixels it covers (box filter).
        /// </summary>
        public static void ScaleDownImage(Texture2D texture, int maxSize)
        {
            int width = texture.width;
            int height = texture.height;
            // Scale comes from the longer side: 4000×3000 with maxSize 1000 gives 0.25 and
            // 1000×750; a maxSize above the longer side gives scale above 1 and repeats source
            // pixels.
            float scale = (float)maxSize / Mathf.Max(width, height);
            int newWidth = Mathf.RoundToInt(width * scale);
            int newHeight = Mathf.RoundToInt(height * scale);

            Color32[] source = texture.GetPixels32();
            var target = new Color32[newWidth * newHeight];
            for (int y = 0; y < newHeight; y++)
            {
                // Source rows y0 to y1 - 1 cover target row y; long keeps y·height from
                // overflowing int. With height 3000 and newHeight 750, row 1 takes rows 4 to 7.
                int y0 = (int)((long)y * height / newHeight);
                // At least one source row is taken even when enlarging, so count is never zero.
                int y1 = Mathf.Max(y0 + 1, (int)((long)(y + 1) * height / newHeight));
                for (int x = 0; x < newWidth; x++)
                {
                    int x0 = (int)((long)x * width / newWidth);
                    int x1 = Mathf.Max(x0 + 1, (int)((long)(x + 1) * width / newWidth));
                    long r = 0, g = 0, b = 0, a = 0;
                    for (int sy = y0; sy < y1; sy++)
                    {
                        for (int sx = x0; sx < x1; sx++)
                        {
                            Color32 c = source[sy * width + sx];
                            r += c.r;
                            g += c.g;
                            b += c.b;
                            a += c.a;
                        }
                    }

                    long count = (long)(y1 - y0) * (x1 - x0);
                    // Adding half the count before dividing rounds each average to nearest instead
                    // of down.
                    long half = count / 2;
                    target[y * newWidth + x] = new Color32((byte)((r + half) / count), (byte)((g + half) / count),
                        (byte)((b + half) / count), (byte)((a + half) / count));
                }
            }

            // Reinitialize resizes the texture and drops its old pixels, so the target buffer must
            // be complete first; Apply then uploads the new pixels to the GPU.
            texture.Reinitialize(newWidth, newHeight);
            texture.SetPixels32(target);
            texture.Apply();
        }
    }
}
