using System;
using System.Drawing;

namespace SysaRia.PEraser
{
    public enum tTEXTURETYPE
    {
        BLANK
    }

    /// <summary>
    /// The native eraser: erases a round spot or a rectangle on a layer's pixels or, without
    /// one, on device contexts. The texture is kept but changes nothing.
    /// </summary>
    public unsafe struct CPEraser
    {
        private tTEXTURETYPE m_enTextureType;
        private HBITMAP__* m_hTexture;

        public bool Initialize(tTEXTURETYPE enTextureType)
        {
            m_enTextureType = enTextureType;
            if (enTextureType == tTEXTURETYPE.BLANK)
                m_hTexture = null;

            return true;
        }

        public bool SetTextureBitmap(HBITMAP__* hTexture)
        {
            m_hTexture = hTexture;
            return true;
        }

        public HBITMAP__* GetTextureBitmap()
        {
            return m_hTexture;
        }

        /// <summary>
        /// p is the radius: every pixel within p of (x, y) is erased fully.
        /// </summary>
        public bool PointTo(HDC__* hdcWnd, HDC__* hdcRep, int x, int y, int p, HDC__* hdcAlpha, tBITMAPDATA* pLayer)
        {
            return Erase(hdcWnd, hdcRep, hdcAlpha, pLayer, new Rectangle(x - p, y - p, 2 * p + 1, 2 * p + 1), true, 0);
        }

        /// <summary>
        /// nAlpha (0..255) is how much of what was there is kept.
        /// </summary>
        public bool FillRect(HDC__* hdcWnd, HDC__* hdcRep, int x, int y, int width, int height, HDC__* hdcAlpha, int nAlpha, tBITMAPDATA* pLayer)
        {
            return Erase(hdcWnd, hdcRep, hdcAlpha, pLayer, new Rectangle(x, y, width, height), false, nAlpha);
        }

        private static bool Erase(HDC__* hdcWnd, HDC__* hdcRep, HDC__* hdcAlpha, tBITMAPDATA* pLayer, Rectangle rcErase, bool bRound, int nAlpha)
        {
            if (pLayer != null)
                return EraseLayer(pLayer, rcErase, bRound, nAlpha);

            if (hdcWnd == null && hdcRep == null && hdcAlpha == null)
                return false;

            // The window and its copy go toward white, the alpha mask toward black.
            PaintDC(hdcWnd, rcErase, bRound, Color.FromArgb(255 - nAlpha, Color.White));
            PaintDC(hdcRep, rcErase, bRound, Color.FromArgb(255 - nAlpha, Color.White));
            PaintDC(hdcAlpha, rcErase, bRound, Color.FromArgb(255 - nAlpha, Color.Black));
            return true;
        }

        private static void PaintDC(HDC__* hdc, Rectangle rcErase, bool bRound, Color color)
        {
            if (hdc == null)
                return;

            using (Graphics g = Graphics.FromHdc((IntPtr)hdc))
            using (Brush brush = new SolidBrush(color))
            {
                if (bRound)
                    g.FillEllipse(brush, rcErase);
                else
                    g.FillRectangle(brush, rcErase);
            }
        }

        /// <summary>
        /// A layer with alpha loses alpha, one without is blended toward white; pixels outside
        /// the layer are skipped.
        /// </summary>
        private static bool EraseLayer(tBITMAPDATA* pLayer, Rectangle rcErase, bool bRound, int nAlpha)
        {
            int nBytes = Image.GetPixelFormatSize(pLayer->PixelFormat) / 8;
            if (nBytes < 3)
                return false;

            bool bAlpha = Image.IsAlphaPixelFormat(pLayer->PixelFormat);
            int nRadius = rcErase.Width / 2;
            Rectangle rcLayer = Rectangle.Intersect(rcErase, new Rectangle(0, 0, pLayer->Width, pLayer->Height));

            for (int py = rcLayer.Top; py < rcLayer.Bottom; py++)
            {
                byte* pPixel = pLayer->Scan0 + py * pLayer->Stride + rcLayer.Left * nBytes;
                for (int px = rcLayer.Left; px < rcLayer.Right; px++, pPixel += nBytes)
                {
                    int dx = px - rcErase.X - nRadius;
                    int dy = py - rcErase.Y - nRadius;
                    if (bRound && dx * dx + dy * dy > nRadius * nRadius)
                        continue;

                    if (bAlpha)
                        pPixel[3] = (byte)(pPixel[3] * nAlpha / 255);
                    else
                        for (int i = 0; i < 3; i++)
                            pPixel[i] = (byte)(255 - (255 - pPixel[i]) * nAlpha / 255);
                }
            }

            return true;
        }
    }
}
