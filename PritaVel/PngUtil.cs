using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PritaVel
{
	#region PritaVelLib.dll --- public

	public unsafe partial class PngUtil : IDisposable
	{
		#region Constructor & Destructor

		public PngUtil()
		{
		}

		private void DisposeSub()
		{
		}
		#endregion

		#region Method

		/*
		 *	PngToBitmap メソッド
		 *	Outline:PngデータをBitmapに変換して返す。
		 *	Variable:　arInPngData --- Pngデータ
		 */
		static public Bitmap PngToBitmap( byte[] arInPngData )
		{
			// Uses top-down row order, and every overload here passes false as the last flag. The
			// returned Bitmap holds GDI+ resources, so the caller disposes it.
			return PngToBitmap( arInPngData, true, false );
		}

		/*
		 *	PngToBitmap メソッド
		 *	Outline:PngデータをBitmapに変換して返す。
		 *	Variable:　arInPngData --- Pngデータ
		 */
		static public Bitmap PngToBitmap( byte[] arInPngData, [MarshalAs(UnmanagedType.U1)]bool bTopDown )
		{
			// Only the row order comes from the caller; the last flag stays false.
			return PngToBitmap( arInPngData, bTopDown, false );
		}

		/*
		 *	UnzipBitmap メソッド
		 *	Outline:arInDataは非圧縮データでなければならない。
		 *	Variable:　arInData --- 非圧縮データ
		 *				nWidth-------- Pngデータの幅
		 *				nHeight------- Pngデータの高さ
		 */
		static public Bitmap UnzipBitmap( byte[] arInData, int nWidth, int nHeight, [MarshalAs(UnmanagedType.U1)]bool bAlphaDIB )
		{
			// Uses top-down row order with the last flag false. nWidth and nHeight must match the
			// pixel layout held in arInData.
			return UnzipBitmap( arInData, nWidth, nHeight, bAlphaDIB, true, false );
		}

		/*
		 *	UnzipBitmap メソッド
		 *	Outline:arInDataは非圧縮データでなければならない。
		 *	Variable:　arInData --- 非圧縮データ
		 *				nWidth-------- Pngデータの幅
		 *				nHeight------- Pngデータの高さ
		 */
		static public Bitmap UnzipBitmap 
		( 
			byte[]		arInData, 
			int			nWidth, 
			int			nHeight, 
			[MarshalAs(UnmanagedType.U1)]bool		bAlphaDIB,
			[MarshalAs(UnmanagedType.U1)]bool		bTopDown
		)
		{
			return UnzipBitmap( arInData, nWidth, nHeight, bAlphaDIB, bTopDown, false );
		}

		#endregion

		#region IDisposable members

		protected virtual void Dispose( [MarshalAs(UnmanagedType.U1)]bool disposing )
		{
			if( disposing )
			{
				// Free any other managed objects here. 
				DisposeSub();
			}
			else
			{
				GC.SuppressFinalize( this );
			}
		}

		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		#endregion
	}

	#endregion
}
