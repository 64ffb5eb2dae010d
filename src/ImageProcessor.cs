/*
 * Prepares a captured image for reading its text. It scales the bitmap up to at least 600 px wide,
 * copies a left strip unchanged and turns every pixel to its right into black, dark gray or white.
 * The caller owns the returned bitmap, and the source is only read.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace dravofen
{
    public static class ImageProcessor
    {
        public static unsafe Bitmap Preprocess(Bitmap source)
        {
            // Width is never reduced: a 300 px source gives w 600 and scale 2, so a 50 px height
            // becomes 100, while an 800 px source keeps scale 1.
            int w = Math.Max(source.Width, 600);
            float scale = (float)w / source.Width;
            int h = (int)(source.Height * scale);
            
            var scaled = new Bitmap(w, h);
            using (var g = Graphics.FromImage(scaled))
            {
                // High-quality bicubic scaling keeps upscaled edges smooth before thresholding.
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(source, 0, 0, w, h);
            }

            var result = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            var srcData = scaled.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var dstData = result.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);

            byte* sPtr = (byte*)srcData.Scan0;
            byte* dPtr = (byte*)dstData.Scan0;
            // Both bitmaps are 32bpp ARGB of the same width, so this stride indexes the
            // destination too.
            int stride = srcData.Stride;

            // Scales with the image: 32 at scale 1, 64 at scale 2.
            int textStart = (int)(32 * scale); // 텍스트가 시작되는 x좌표

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int idx = y * stride + x * 4;
                    byte b = sPtr[idx];
                    byte gr = sPtr[idx + 1];
                    byte r = sPtr[idx + 2];
                    byte a = sPtr[idx + 3];

                    if (x < textStart)
                    {
                        dPtr[idx] = b;
                        dPtr[idx + 1] = gr;
                        dPtr[idx + 2] = r;
                        dPtr[idx + 3] = a;
                        continue;
                    }

                    // Average of the three channels: below 50 turns opaque black, 50 to 119 turns
                    // dark gray at a third of the value (16 to 39), and 120 or more turns opaque
                    // white.
                    int gray = (r + gr + b) / 3;
                    if (gray < 50)
                    {
                        dPtr[idx] = 0; dPtr[idx + 1] = 0; dPtr[idx + 2] = 0; dPtr[idx + 3] = 255;
                    }
                    else if (gray < 120)
                    {
                        byte v = (byte)(gray / 3);
                        dPtr[idx] = v; dPtr[idx + 1] = v; dPtr[idx + 2] = v; dPtr[idx + 3] = 255;
                    }
                    else
                    {
                        dPtr[idx] = 255; dPtr[idx + 1] = 255; dPtr[idx + 2] = 255; dPtr[idx + 3] = 255;
                    }
                }
            }

            result.UnlockBits(dstData);
            scaled.UnlockBits(srcData);
            scaled.Dispose();
            return result;
        }
    }
}
