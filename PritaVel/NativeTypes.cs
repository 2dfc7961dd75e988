using System.Drawing.Imaging;

#region Native types --- public

/// <summary>
/// Device context handle: a Graphics handle from Graphics.GetHdc, read with Graphics.FromHdc.
/// </summary>
public struct HDC__
{
}

/// <summary>
/// Bitmap handle: a handle from Bitmap.GetHbitmap, read with Image.FromHbitmap.
/// </summary>
public struct HBITMAP__
{
}

/// <summary>
/// A locked bitmap; Scan0 points into the locked pixels, nothing is copied.
/// </summary>
public unsafe struct tBITMAPDATA
{
	public int			Width;
	public int			Height;
	public int			Stride;
	public PixelFormat	PixelFormat;
	public byte*		Scan0;
}

#endregion
