/*
 * Converts between bitmap forms for the layered PNG code. ConvertBitmapData wraps a locked
 * BitmapData in a native tBITMAPDATA that points at the same pixels. PngToBitmap decodes PNG bytes
 * into a new 32-bit ARGB Bitmap. UnzipBitmap builds a 24- or 32-bit Bitmap from packed rows such
 * as those that AlphaDIB chunks inflate to.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace PritaVel
{
	#region PngUtil --- public

	public unsafe partial class PngUtil
	{
		#region Method

		/*
		 *	ConvertBitmapData メソッド
		 *	Outline:BitmapDataを、呼び出し側がPngNative.Deleteで解放するtBITMAPDATAにする。
		 */
		static public tBITMAPDATA* ConvertBitmapData( BitmapData pBmData )
		{
			tBITMAPDATA*	pBitmapData	= PngNative.New<tBITMAPDATA>();

			pBitmapData->Width			= pBmData.Width;
			pBitmapData->Height			= pBmData.Height;
			pBitmapData->Stride			= pBmData.Stride;
			pBitmapData->PixelFormat	= pBmData.PixelFormat;
			// Scan0 points into the locked bits, so the tBITMAPDATA is usable only until that
			// BitmapData is unlocked.
			pBitmapData->Scan0			= (byte*)pBmData.Scan0.ToPointer();

			return	pBitmapData;
		}

		/*
		 *	PngToBitmap メソッド
		 *	Outline:PngデータをBitmapに変換して返す。
		 *	Variable:　arInPngData --- Pngデータ
		 *				bTopDown ----- false:上下を逆にする
		 *				bReserved ---- 予約(何も変えない)
		 */
		static public Bitmap PngToBitmap( byte[] arInPngData, [MarshalAs(UnmanagedType.U1)]bool bTopDown, [MarshalAs(UnmanagedType.U1)]bool bReserved )
		{
			using( MemoryStream msPng = new MemoryStream( arInPngData ) )
			using( Bitmap bmpPng = new Bitmap( msPng ) )
			{
				// The pixels are copied, so the new Bitmap outlives the stream.
				Rectangle	rc		= new Rectangle( 0, 0, bmpPng.Width, bmpPng.Height );
				// Locking both bitmaps as 32bpp ARGB gives source and target the same row layout,
				// so one block copy moves every pixel.
				Bitmap		bmpNew	= new Bitmap( rc.Width, rc.Height, PixelFormat.Format32bppArgb );
				BitmapData	bmSrc	= bmpPng.LockBits( rc, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb );
				BitmapData	bmDst	= bmpNew.LockBits( rc, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb );
				byte[]		arPixel	= new byte[bmSrc.Stride * rc.Height];
				Marshal.Copy( bmSrc.Scan0, arPixel, 0, arPixel.Length );
				Marshal.Copy( arPixel, 0, bmDst.Scan0, arPixel.Length );
				bmpPng.UnlockBits( bmSrc );
				bmpNew.UnlockBits( bmDst );

				if( !bTopDown )
				{
					bmpNew.RotateFlip( RotateFlipType.RotateNoneFlipY );
				}

				return	bmpNew;
			}
		}

		/*
		 *	UnzipBitmap メソッド
		 *	Outline:arInDataは非圧縮データでなければならない。
		 *	Variable:　arInData --- 非圧縮データ(B,G,R[,A]、行の詰め物なし)
		 *				nWidth-------- Pngデータの幅
		 *				nHeight------- Pngデータの高さ
		 *				bReserved ---- 予約(何も変えない)
		 */
		static public Bitmap UnzipBitmap
		(
			byte[]		arInData,
			int			nWidth,
			int			nHeight,
			[MarshalAs(UnmanagedType.U1)]bool		bAlphaDIB,
			[MarshalAs(UnmanagedType.U1)]bool		bTopDown,
			[MarshalAs(UnmanagedType.U1)]bool		bReserved
		)
		{
			// bAlphaDIB picks 4 bytes per pixel with ARGB, or 3 with RGB; input rows are packed at
			// nWidth * nBytes with no padding.
			int			nBytes	= bAlphaDIB ? 4 : 3;
			Bitmap		bmpNew	= new Bitmap( nWidth, nHeight, bAlphaDIB ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb );
			BitmapData	bmData	= bmpNew.LockBits( new Rectangle( 0, 0, nWidth, nHeight ), ImageLockMode.WriteOnly, bmpNew.PixelFormat );

			try
			{
				for( int y = 0; y < nHeight; y++ )
				{
					// Bottom-up data (bTopDown false) holds the bottom row first.
					int		nRow	= bTopDown ? y : nHeight - 1 - y;
					// Width 10, 3 bytes, height 4, bTopDown false: target row 0 takes the last
					// input row, at source offset 3 * 30 = 90.
					Marshal.Copy( arInData, nRow * nWidth * nBytes, bmData.Scan0 + y * bmData.Stride, nWidth * nBytes );
				}
			}
			finally
			{
				// Unlocked even when a copy throws, for example when arInData is too short.
				bmpNew.UnlockBits( bmData );
			}

			return	bmpNew;
		}

		#endregion
	}

	#endregion
}
