/*
 * Gives each eraser a native CPEraser object: the constructor allocates it into m_pPEraser, and
 * DestroyNative passes it to PngNative.Delete and then clears the pointer.
 */
using System;

namespace SysaRia.PEraser
{
    public enum TextureType
    {
        BLANK = tTEXTURETYPE.BLANK
    }

    public partial class PEraser
    {
        public PEraser()
        {
            unsafe
            {
                m_pPEraser = PritaVel.PngNative.New<CPEraser>();
            }
        }

        private void DestroyNative()
        {
            unsafe
            {
                PritaVel.PngNative.Delete(m_pPEraser);
                m_pPEraser = null;
            }
        }
    }
}
