using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace PBrush
{
    /// <summary>
    /// Base of the paint program's brushes: each brush draws a spot on device contexts or on a
    /// layer bitmap.
    /// </summary>
    public abstract class PBrush : IDisposable
    {
        public abstract bool Initialize();

        public abstract bool PointTo(IntPtr hdcWnd, IntPtr hdcRep, int x, int y, int p, IntPtr hdcAlpha);

        public abstract bool LayerPointTo(Bitmap bmAlpha, int x, int y, int p);

        /// <summary>
        /// The locked bitmap for the native side; the caller frees it with PngNative.Delete.
        /// </summary>
        protected static unsafe tBITMAPDATA* ConvertBitmapData(BitmapData bmData)
        {
            return PritaVel.PngUtil.ConvertBitmapData(bmData);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
