/*
 * Wraps a native eraser object, reached through m_pPEraser, so managed callers can erase either
 * into GDI device contexts or into a locked System.Drawing bitmap. The shorter overloads fill in
 * trailing defaults: an IntPtr.Zero alpha context and an alpha of 0. The HDC methods pass null
 * layer data, and the layer methods pass null for every HDC. The layer methods lock the bitmap,
 * convert its data to a native structure, call the native method, then unlock and free the
 * structure in a finally block.
 */
using System;
using System.Runtime.InteropServices;

namespace SysaRia.PEraser
{
    public partial class PEraser : PBrush.PBrush
    {
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FillRect(IntPtr hdcWnd, IntPtr hdcRep, int x, int y, int width, int height)
        {
            // IntPtr.Zero becomes a null HDC pointer through ToPointer in the full overload, and
            // the middle overload then supplies nAlpha 0.
            return FillRect(hdcWnd, hdcRep, x, y, width, height, System.IntPtr.Zero);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool FillRect(IntPtr hdcWnd, IntPtr hdcRep, int x, int y, int width, int height, IntPtr hdcAlpha)
        {
            return FillRect(hdcWnd, hdcRep, x, y, width, height, hdcAlpha, 0);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool FillRect(IntPtr hdcWnd, IntPtr hdcRep, int x, int y, int width, int height, IntPtr hdcAlpha, int nAlpha)
        {
            unsafe
            {
                // The trailing null is the layer data, which only the Layer methods supply.
                return m_pPEraser->FillRect((HDC__*)hdcWnd.ToPointer(), (HDC__*)hdcRep.ToPointer(), x, y, width, height, (HDC__*)hdcAlpha.ToPointer(), nAlpha, null);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool LayerFillRect(System.Drawing.Bitmap bmAlpha, int x, int y, int width, int height)
        {
            return LayerFillRect(bmAlpha, x, y, width, height, 0);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool LayerFillRect(System.Drawing.Bitmap bmAlpha, int x, int y, int width, int height, int nAlpha)

        {
            unsafe
            {
                System.Drawing.Imaging.BitmapData dataLayer = null;

                // The lock covers the whole bitmap in its own pixel format, and ReadWrite lets
                // writes made through the locked buffer reach the bitmap on UnlockBits.
                System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, bmAlpha.Width, bmAlpha.Height);
                dataLayer = bmAlpha.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, bmAlpha.PixelFormat);

                bool lRet = false;
                tBITMAPDATA* LayerData = null;
                try
                {
                    // ConvertBitmapData returns a native allocation that this method owns and must
                    // free with PngNative.Delete once the call is done.
                    LayerData = ConvertBitmapData(dataLayer);

                    // Null device contexts here mark this as the layer path inside the native
                    // call.
                    lRet = m_pPEraser->FillRect(null, null, x, y, width, height, null, nAlpha, LayerData);

                }
                finally
                {
                    // This runs even if conversion or the native call throws. LayerData is checked
                    // for null because conversion may have failed before it was assigned.
                    bmAlpha.UnlockBits(dataLayer);

                    if (LayerData != null)
                        PritaVel.PngNative.Delete(LayerData);
                }

                return lRet;
            }
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Initialize()

        {
            // With no argument, the texture type defaults to BLANK.
            return Initialize(TextureType.BLANK);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool Initialize(TextureType enTextureType)
        {
            unsafe
            {
                // The managed enum is cast by numeric value, so its members must line up with
                // tTEXTURETYPE.
                return m_pPEraser->Initialize((tTEXTURETYPE)enTextureType);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool PointTo(IntPtr hdcWnd, IntPtr hdcRep, int x, int y, int p, IntPtr hdcAlpha)
        {
            unsafe
            {
                return m_pPEraser->PointTo((HDC__*)hdcWnd.ToPointer(), (HDC__*)hdcRep.ToPointer(), x, y, p, (HDC__*)hdcAlpha.ToPointer(), null);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool LayerPointTo(System.Drawing.Bitmap bmAlpha, int x, int y, int p)

        {
            unsafe
            {
                System.Drawing.Imaging.BitmapData dataLayerAlpha = null;

                System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, bmAlpha.Width, bmAlpha.Height);
                // This has the same lock, convert, call and release sequence as LayerFillRect, but
                // it ends in the native PointTo with pressure p passed through.
                dataLayerAlpha = bmAlpha.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, bmAlpha.PixelFormat);

                bool lRet = false;
                tBITMAPDATA* LayerData = null;
                try
                {
                    LayerData = ConvertBitmapData(dataLayerAlpha);

                    lRet = m_pPEraser->PointTo(null, null, x, y, p, null, LayerData);

                }
                finally
                {
                    bmAlpha.UnlockBits(dataLayerAlpha);

                    if (LayerData != null)
                        PritaVel.PngNative.Delete(LayerData);
                }

                return lRet;
            }
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool SetTextureBitmap(System.IntPtr newVal)
        {
            unsafe
            {
                return m_pPEraser->SetTextureBitmap((HBITMAP__*)newVal.ToPointer());
            }
        }

        public IntPtr GetTextureBitmap()
        {
            unsafe
            {
                // The native handle is only wrapped, so a null result comes back as IntPtr.Zero.
                return new IntPtr(m_pPEraser->GetTextureBitmap());
            }
        }

        protected override void Dispose([In, MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // DestroyNative runs only on explicit disposal. The finally block makes
            // base.Dispose(true) run even if DestroyNative throws.
            if (disposing)
            {
                try
                {
                    DestroyNative();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
                base.Dispose(false);
        }

        /// <summary>
        /// Every public member calls through this pointer, so it must point to a live native object
        /// before any of them is used.
        /// </summary>
        protected unsafe CPEraser* m_pPEraser;
    }

}
