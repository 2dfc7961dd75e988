/*
 * Checks the eraser on two kinds of target: on a Bitmap layer it clears alpha to 0 or to a given
 * nAlpha, or turns pixels white where there is no alpha, and through device contexts it whitens a
 * window and a backing copy and blackens an optional mask. OnDCs lends the HDCs of three red
 * bitmaps to each call, and pixels are checked only after the HDCs are released. The texture
 * handle and native pointer tests follow the eraser's state across Initialize and Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using SysaRia.PEraser;
using Xunit;

namespace Tests
{
    public class PEraserTests
    {
        /// <summary>
        /// 21x21, so spots around (10,10) and the rectangles fit with room on every side; the
        /// caller disposes the bitmap.
        /// </summary>
        private static Bitmap Filled(PixelFormat format, Color color)
        {
            Bitmap bmp = new Bitmap(21, 21, format);
            using (Graphics g = Graphics.FromImage(bmp))
                g.Clear(color);
            return bmp;
        }

        /// <summary>
        /// Runs erase on the HDCs of three red bitmaps (window, backing copy, alpha mask), the
        /// mask's HDC only when withAlpha; returns what erase returned.
        /// </summary>
        private static bool OnDCs(Bitmap[] bmps, bool withAlpha, Func<IntPtr, IntPtr, IntPtr, bool> erase)
        {
            Graphics[] gs = Array.ConvertAll(bmps, Graphics.FromImage);
            IntPtr[] hdcs = Array.ConvertAll(gs, g => g.GetHdc());
            // Without withAlpha the third HDC is still taken but IntPtr.Zero goes in its place, so
            // the mask bitmap is left alone.
            bool bRet = erase(hdcs[0], hdcs[1], withAlpha ? hdcs[2] : IntPtr.Zero);
            for (int i = 0; i < gs.Length; i++)
            {
                gs[i].ReleaseHdc(hdcs[i]);
                gs[i].Dispose();
            }
            return bRet;
        }

        private static Bitmap[] ThreeRed()
        {
            return new[] { Filled(PixelFormat.Format32bppArgb, Color.Red), Filled(PixelFormat.Format32bppArgb, Color.Red), Filled(PixelFormat.Format32bppArgb, Color.Red) };
        }

        [Fact]
        public void Initialize_ReturnsTrue()
        {
            using (PEraser eraser = new PEraser())
            {
                Assert.True(eraser.Initialize());
                Assert.True(eraser.Initialize(TextureType.BLANK));
            }
        }

        [Fact]
        public void LayerPointTo_ErasesTheSpotWithinTheRadius()
        {
            using (PEraser eraser = new PEraser())
            using (Bitmap bmp = Filled(PixelFormat.Format32bppArgb, Color.Red))
            {
                // Radius 3 around (10,10): (13,10) at distance 3 and (12,12) at about 2.83 are
                // erased, while (13,12) at about 3.61 and (10,14) at 4 keep their alpha.
                Assert.True(eraser.LayerPointTo(bmp, 10, 10, 3));
                Assert.Equal(0, bmp.GetPixel(10, 10).A);
                Assert.Equal(0, bmp.GetPixel(13, 10).A);
                Assert.Equal(0, bmp.GetPixel(12, 12).A);
                Assert.Equal(255, bmp.GetPixel(13, 12).A);
                Assert.Equal(255, bmp.GetPixel(10, 14).A);

                // At the edge only the part inside the layer is erased.
                Assert.True(eraser.LayerPointTo(bmp, 0, 20, 2));
                Assert.Equal(0, bmp.GetPixel(0, 20).A);
                Assert.Equal(0, bmp.GetPixel(2, 20).A);
                Assert.Equal(255, bmp.GetPixel(3, 20).A);
            }
        }

        [Fact]
        public void LayerFillRect_ErasesFullyOrKeepsNAlpha_AndWhitensALayerWithoutAlpha()
        {
            using (PEraser eraser = new PEraser())
            using (Bitmap bmp = Filled(PixelFormat.Format32bppArgb, Color.Red))
            using (Bitmap bmp24 = Filled(PixelFormat.Format24bppRgb, Color.Red))
            {
                // Arguments are x 2, y 3, width 4, height 5, covering x 2 to 5 and y 3 to 7: (5,7)
                // is the last pixel erased, and (6,7) and (5,8) lie just past it.
                Assert.True(eraser.LayerFillRect(bmp, 2, 3, 4, 5));
                Assert.Equal(0, bmp.GetPixel(2, 3).A);
                Assert.Equal(0, bmp.GetPixel(5, 7).A);
                Assert.Equal(255, bmp.GetPixel(6, 7).A);
                Assert.Equal(255, bmp.GetPixel(5, 8).A);

                Assert.True(eraser.LayerFillRect(bmp, 10, 10, 2, 2, 128));
                Assert.Equal(128, bmp.GetPixel(10, 10).A);

                // The 10x10 rectangle at (18,18) runs past the 21x21 edge; the inside part turns
                // white and (17,20), left of it, stays red.
                Assert.True(eraser.LayerFillRect(bmp24, 18, 18, 10, 10));
                Assert.Equal(Color.White.ToArgb(), bmp24.GetPixel(20, 20).ToArgb());
                Assert.Equal(Color.Red.ToArgb(), bmp24.GetPixel(17, 20).ToArgb());
            }
        }

        [Fact]
        public void PointTo_WhitensWindowAndCopy_AndBlackensTheMask()
        {
            Bitmap[] bmps = ThreeRed();
            using (PEraser eraser = new PEraser())
            {
                // Arguments are window, copy, x, y, radius and mask.
                Assert.True(OnDCs(bmps, true, (wnd, rep, alpha) => eraser.PointTo(wnd, rep, 10, 10, 3, alpha)));
                Assert.False(eraser.PointTo(IntPtr.Zero, IntPtr.Zero, 10, 10, 3, IntPtr.Zero));
            }

            Assert.Equal(Color.White.ToArgb(), bmps[0].GetPixel(10, 10).ToArgb());
            Assert.Equal(Color.White.ToArgb(), bmps[1].GetPixel(11, 11).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), bmps[2].GetPixel(10, 10).ToArgb());
            // (10,15) and (15,10) are 5 from the centre, outside radius 3.
            Assert.Equal(Color.Red.ToArgb(), bmps[0].GetPixel(10, 15).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), bmps[2].GetPixel(15, 10).ToArgb());
        }

        [Fact]
        public void FillRect_ErasesOnTheGivenDCsOnly()
        {
            Bitmap[] bmps = ThreeRed();
            using (PEraser eraser = new PEraser())
            {
                // The first call gets no mask, so the mask's (0,0) stays red; the later calls with
                // a mask work at (10,0) and (0,10).
                Assert.True(OnDCs(bmps, false, (wnd, rep, alpha) => eraser.FillRect(wnd, rep, 0, 0, 4, 4)));
                Assert.True(OnDCs(bmps, true, (wnd, rep, alpha) => eraser.FillRect(wnd, rep, 10, 0, 4, 4, alpha)));
                Assert.True(OnDCs(bmps, true, (wnd, rep, alpha) => eraser.FillRect(wnd, rep, 0, 10, 4, 4, alpha, 128)));
                Assert.False(eraser.FillRect(IntPtr.Zero, IntPtr.Zero, 0, 0, 4, 4));
            }

            Assert.Equal(Color.White.ToArgb(), bmps[0].GetPixel(3, 3).ToArgb());
            Assert.Equal(Color.White.ToArgb(), bmps[1].GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), bmps[2].GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), bmps[2].GetPixel(10, 0).ToArgb());
            // A 4x4 rectangle from (0,0) covers 0 to 3, so (4,4) is untouched.
            Assert.Equal(Color.Red.ToArgb(), bmps[0].GetPixel(4, 4).ToArgb());

            // nAlpha 128 keeps about half of the red.
            Color half = bmps[0].GetPixel(1, 11);
            // Red blended halfway to white keeps R at 255 and brings G near 128, while on the mask
            // red goes halfway to black, bringing R near 128.
            Assert.InRange(half.G, 120, 135);
            Assert.Equal(255, half.R);
            Assert.InRange(bmps[2].GetPixel(1, 11).R, 120, 135);
        }

        [Fact]
        public void TextureBitmap_IsKeptUntilInitialize()
        {
            using (PEraser eraser = new PEraser())
            using (Bitmap bmp = Filled(PixelFormat.Format32bppArgb, Color.Red))
            {
                IntPtr hTexture = bmp.GetHbitmap();
                // The eraser hands back the very handle it was given, and Initialize drops it.
                Assert.True(eraser.SetTextureBitmap(hTexture));
                Assert.Equal(hTexture, eraser.GetTextureBitmap());
                Assert.True(eraser.Initialize());
                Assert.Equal(IntPtr.Zero, eraser.GetTextureBitmap());
            }
        }

        /// <summary>
        /// Reads the protected native pointer so the test can see that Dispose cleared it.
        /// </summary>
        private unsafe class ProbeEraser : PEraser
        {
            public bool IsFreed { get { return m_pPEraser == null; } }
        }

        [Fact]
        public void Dispose_FreesTheNativeEraser()
        {
            ProbeEraser eraser = new ProbeEraser();
            eraser.Dispose();
            Assert.True(eraser.IsFreed);
        }
    }
}
