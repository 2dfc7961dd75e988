/*
 * Lets managed code build and save a layered PNG through one native saver object, which the
 * constructor creates and Release deletes. Bitmap pixels, figure bytes, raw chunk bytes and the
 * file name are copied or converted into native memory, passed to the saver, and freed before each
 * method returns. Metadata strings are handled differently. Each setter converts its string to
 * ANSI, stores the pointer in a field, and keeps that buffer allocated until the same setter runs
 * again or Release runs. Every call goes to m_pSaver, so no method may be used after
 * Dispose(true).
 */
namespace PritaVel
{
	using System;
	using System.Runtime.InteropServices;
	using System.Drawing;
	using System.Drawing.Imaging;

	unsafe public class LayeredPngSaver : LayeredPng
	{
		/// <summary>
		/// Native saver that every public method forwards to. It is created in the constructor and
		/// deleted and nulled only by Release.
		/// </summary>
		protected CLayeredPngSaver*	m_pSaver;

		/// <summary>
		/// ANSI buffers for the metadata setters, one per setter. This object owns them. A buffer
		/// is freed when its setter is called again or in Release, and null means the setter was
		/// never called.
		/// </summary>
		protected sbyte*			m_pAuthor;
		protected sbyte*			m_pTitle;
		protected sbyte*			m_pDescription;
		protected sbyte*			m_pCopyright;
		protected sbyte*			m_pSoftware;
		protected sbyte*			m_pDisclaimer;
		protected sbyte*			m_pWarning;
		protected sbyte*			m_pSource;
		protected sbyte*			m_pComment;

		public LayeredPngSaver()
		{
			m_pSaver	= PngNative.New<CLayeredPngSaver>();
		}

		/// <summary>
		/// Deletes the native saver first, then frees each metadata buffer. The null checks skip
		/// setters that were never called, and nulling each field stops a later setter or Release
		/// from freeing the same buffer twice.
		/// </summary>
		unsafe private void Release()
		{
			PngNative.Delete(m_pSaver);

			m_pSaver	= null;

			if( m_pAuthor != null )
			{
				Marshal.FreeHGlobal(new IntPtr(m_pAuthor));
				m_pAuthor	= null;
			}

			if( m_pTitle != null )
			{
				Marshal.FreeHGlobal(new IntPtr(m_pTitle));
				m_pTitle	= null;
			}


			if( m_pDescription != null )
			{
				Marshal.FreeHGlobal(new IntPtr(m_pDescription));
				m_pDescription	= null;
			}


			if( m_pCopyright != null )
			{
				Marshal.FreeHGlobal(new IntPtr(m_pCopyright));
				m_pCopyright	= null;
			}


			if( m_pSoftware != null )
			{
				Marshal.FreeHGlobal(new IntPtr(m_pSoftware));
				m_pSoftware	= null;
			}


			if( m_pDisclaimer != null )
			{
				Marshal.FreeHGlobal(new IntPtr(m_pDisclaimer));
				m_pDisclaimer	= null;
			}


			if( m_pWarning != null )
			{
				Marshal.FreeHGlobal(new IntPtr(m_pWarning));
				m_pWarning	= null;
			}


			if( m_pSource != null )
			{
				Marshal.FreeHGlobal(new IntPtr(m_pSource));
				m_pSource	= null;
			}


			if( m_pComment != null )
			{
				Marshal.FreeHGlobal(new IntPtr(m_pComment));
				m_pComment	= null;
			}


			return;
		}

		/// <summary>
		/// ,ww[Aݒ
		/// </summary>
		/// <param name="pHeader">[AwbẪCX^X</param>
		/// <param name="pBitmap">}`œnꂽIuWFNg̺޼޽܂Cuwʐ)̃ԺނіݒAWBBgMap*BitmapinfoheaderQ</param>
		/// <returns>ݒ:true A:false</returns>
		unsafe public bool StockAlphaDIB(LayerHeader pHeader, Bitmap pBitmap)
		{
			// Rejects null input before any native or GDI+ resource is taken, so a false result
			// here needs no cleanup.
			if( pHeader == null || pBitmap == null )
				return	false;

			tagLayerHeader*			pLayerHeader;
			// The native header returned here is deleted in the finally block whether AddAlphaDIB
			// succeeds or not.
			pLayerHeader	= pHeader.GetLibHeder();
			if( pLayerHeader == null )
				return	false;

			BitmapData				pBmData		= null;

			tBITMAPDATA				*pBitmapData = null;

			bool	bRet	= false;

			try
			{
				Rectangle	r	= new Rectangle(0, 0, pBitmap.Width,pBitmap.Height);
				// Locks the whole bitmap read-only in its own pixel format, so no format
				// conversion happens. ConvertBitmapData and AddAlphaDIB both run before UnlockBits
				// in the finally block.
				pBmData	= pBitmap.LockBits(r,ImageLockMode.ReadOnly, pBitmap.PixelFormat);
				if( pBmData != null )
				{
					pBitmapData	= PngUtil.ConvertBitmapData(pBmData);
					bRet		= PngNative.AddAlphaDIB(m_pSaver, pLayerHeader, pBitmapData);
				}
			}
			finally
			{
				if( pBmData != null )
				{
					pBitmap.UnlockBits(pBmData);
				}

				PngNative.Delete(pBitmapData);
				pBitmapData	= null;

				PngNative.Delete(pLayerHeader);
				pLayerHeader	= null;
			}

			return	bRet;
		}

		/// <summary>
		/// ,wiʐ) ̃n[Aݒ
		/// </summary>
		/// <param name="pHeader">[A wbẪCX^X</param>
		/// <param name="arFigureData">LayeredPngSaver.StockAlphaDIB() ł͂gpmF</param>
		/// <returns>ݒ:true A:false</returns>
		unsafe public bool StockFigureData(LayerHeader pHeader, byte[] arFigureData)
		{
			if( pHeader == null || arFigureData == null )
				return	false;

			byte*	pDataSetting;

			// An empty array returns false before the header is fetched or memory is allocated, so
			// nothing has to be freed on that path.
			int		nDataSize	= arFigureData.GetLength(0);
			if( nDataSize <= 0 )
				return	false;

			tagLayerHeader*	pLayerHeader	= null;
			pLayerHeader	= pHeader.GetLibHeder();
			if( pLayerHeader == null )
				return	false;

			pDataSetting	= null;

			bool	bRet	= false;

			try
			{
				// wiʐ)̃m[h
				IntPtr	intData	= Marshal.AllocHGlobal(nDataSize);
				// The figure bytes are copied into an unmanaged buffer that lives only for the
				// AddFigureData call and is freed in the finally block.
				pDataSetting	= (byte*)intData.ToPointer();
				if( pDataSetting != null )
				{
					Marshal.Copy(arFigureData, arFigureData.GetLowerBound(0), intData, nDataSize);
					// The size passes as ulong with the same value, so a 1024-byte array gives
					// 1024UL.
					bRet	= PngNative.AddFigureData(m_pSaver, pLayerHeader, pDataSetting, (ulong)nDataSize);
				}
			}
			finally
			{
				if( pDataSetting != null )
				{
					Marshal.FreeHGlobal(new IntPtr(pDataSetting));
					pDataSetting	= null;
				}

				PngNative.Delete(pLayerHeader);
				pLayerHeader	= null;
			}

			return	bRet;
		}

		/// <summary>
		/// [UChunkf[^ Ͻ
		/// </summary>
		/// <param name="arRawData">[UChunk</param>
		/// <param name="strChunkType">[UChunk`[CL}ꊇ`</param>
		/// <returns>ltrue/false)</returns>
		unsafe public bool StockRawData(byte[] arRawData, string strChunkType)
		{
			if( arRawData == null || strChunkType == null )
				return	false;

			byte*	pDataSetting;
			sbyte*	strType;

			int		nDataSize	= arRawData.GetLength(0);
			if( nDataSize <= 0 )
				return	false;

			// The chunk type is converted before the data buffer is allocated. If conversion
			// fails, nothing else has been allocated yet.
			strType	= UnicodeStringToAnsi(strChunkType);
			if( strType == null )
				return	false;

			pDataSetting	= null;

			bool	bRet	= false;

			try
			{
				IntPtr	intData	= Marshal.AllocHGlobal(nDataSize);
				pDataSetting	= (byte*)intData.ToPointer();
				if( pDataSetting != null )
				{
					Marshal.Copy(arRawData, arRawData.GetLowerBound(0), intData, nDataSize);
					bRet	= PngNative.AddChunk(m_pSaver, pDataSetting, (ulong)nDataSize, strType);
				}
			}
			finally
			{
				// Frees both the converted type string and the data buffer, whether AddChunk
				// succeeds, fails or throws.
				if( strType != null )
				{
					// L̉
					Marshal.FreeHGlobal(new IntPtr(strType));
					strType	= null;
				}

				// ǉpLv
				if( pDataSetting != null )
				{
					Marshal.FreeHGlobal(new IntPtr(pDataSetting));
					pDataSetting	= null;
				}
			}

			return	bRet;
		}


		/// <summary>
		///  PNG tH[}bg o^ꂽ e[^f[^ e[uCEAӎ֘
		///			 byte[] f[^(C[W) o͂
		/// </summary>
		/// <param name="strFileName">Io/t@CO̧(tpX)</param>
		/// <param name="hBitmap">MDC _~[r}bv No.</param>
		/// <returns>ݒ Run:true Ι:false)</returns>
		unsafe public bool SavePNG(string strFileName, IntPtr hBitmap)
		{
			// A zero bitmap handle is rejected here, so the native save is never called without
			// one.
			if( strFileName == null || hBitmap == IntPtr.Zero )
				return	false;

			sbyte	*pFileName;
			pFileName	= UnicodeStringToAnsi(strFileName);
			if( pFileName == null )
				return	false;

			bool	bRet	= false;

			try
			{
				// The IntPtr is passed to the native saver as an HBITMAP pointer with its value
				// unchanged.
				bRet	= PngNative.SavePNG(m_pSaver, pFileName, (HBITMAP__ *)hBitmap.ToPointer());
			}
			finally
			{
				if( pFileName != null )
				{
					// L̉
					Marshal.FreeHGlobal(new IntPtr(pFileName));
					pFileName	= null;
				}
			}

			return	bRet;
		}

		/// <summary>
		/// j[N`No.œf[^Ԃ
		/// </summary>
		/// <param name="nIndex">j[N`e[uCEAӎ֘ No.</param>
		/// <returns>f[^</returns>
		unsafe public byte[] GetUnknownChunkData(int nIndex)
		{
			byte[]		pRet	= null;

			// Returns null when the native size is 0 or the pointer is null. Otherwise it copies
			// that many bytes, so a size of 16 gives a new 16-byte array. Sizes above int.MaxValue
			// do not fit the (int) casts.
			ulong	ulSize		= PngNative.GetUnknownChunkDataSize(m_pSaver, nIndex);
			byte*	pGetData	= PngNative.GetUnknownChunkData(m_pSaver, nIndex);
			if( ulSize != 0 && pGetData != null )
			{
				pRet		= new byte[(int)ulSize];	
				Marshal.Copy(new IntPtr(pGetData), pRet, pRet.GetLowerBound(0), (int)ulSize);
			}

			return	pRet;
		}

		/// <summary>
		/// j[N`No.Āf[^ TđԂ
		/// </summary>
		/// <param name="nIndex">j[N`e[uCEAӎ֘ No.</param>
		/// <returns>TY</returns>
		unsafe public long GetUnknownChunkDataSize(int nIndex)
		{
			// Widens the native ulong to long for managed callers.
			return	(long)PngNative.GetUnknownChunkDataSize(m_pSaver, nIndex);
		}

		/// <summary>
		/// j[N`e Ԃ
		/// </summary>
		/// <returns>ݒ Run:j[N`j[N`}} Ι:0)</returns>
		unsafe public int GetUnknownChunkDataNum()
		{
			// Forwards the native count unchanged.
			return	PngNative.GetUnknownChunkDataNum(m_pSaver);
		}

		/// <summary>
		/// LayeredPngReaderZbg - ΰޏڍ֘ ݒ, Ciݒ
		/// </summary>
		/// <param name="strAuthor">ݒ Run:j</param>
		unsafe public void SetAuthor(string strAuthor)
		{
			//  [gۏof0ۂo 
			if( m_pAuthor != null )
			{
				Marshal.FreeHGlobal(new IntPtr(m_pAuthor));
				m_pAuthor	= null;
			}

			// The previous buffer was freed above, so repeated calls do not pile up buffers. The
			// new pointer stays in m_pAuthor after the call, keeping it allocated for the saver
			// until the next SetAuthor or Release.
			m_pAuthor	= UnicodeStringToAnsi(strAuthor);
			PngNative.SetAuthor(m_pSaver, m_pAuthor);
		}

		/// <summary>
		/// LayeredPngReaderZbg - ΰޏڍ֘  ݒ, ACݒ
		/// </summary>
		/// <param name="strTitle"> CۂR}h\蓝(j</param>
		unsafe public void SetTitle(string strTitle)
		{
			//  [gۏof0ۂo 
			if( m_pTitle != null )
			{
				Marshal.FreeHGlobal(new IntPtr(m_pTitle));
				m_pTitle	= null;
			}

			// Same pattern as SetAuthor: the buffer stays in m_pTitle until the next SetTitle or
			// Release.
			m_pTitle	= UnicodeStringToAnsi(strTitle);
			PngNative.SetTitle(m_pSaver, m_pTitle);
		}

		/// <summary>
		/// LayeredPngReaderZbg - ΰޏڍ֘ ݒ, Aݒ
		/// </summary>
		/// <param name="strDescription">LayeredPngReaderZbg</param>
		unsafe public void SetDescription(string strDescription)
		{
			//  [gۏof0ۂo 
			if( m_pDescription != null )
			{
				Marshal.FreeHGlobal(new IntPtr(m_pDescription));
				m_pDescription	= null;
			}

			// Same pattern as SetAuthor, with m_pDescription owning the buffer.
			m_pDescription	= UnicodeStringToAnsi(strDescription);
			PngNative.SetDescription(m_pSaver, m_pDescription);
		}

		/// <summary>
		/// LayeredPngReaderZbgΰޏڍ֘Aݒ
		/// </summary>
		/// <param name="strCopyright">t@CRs[Cgϊ󋋋(j</param>
		unsafe public void SetCopyright(string strCopyright)
		{
			//  [gۏof0ۂo 
			if( m_pCopyright != null )
			{
				Marshal.FreeHGlobal(new IntPtr(m_pCopyright));
				m_pCopyright	= null;
			}

			// Same pattern as SetAuthor, with m_pCopyright owning the buffer.
			m_pCopyright	= UnicodeStringToAnsi(strCopyright);
			PngNative.SetCopyright(m_pSaver, m_pCopyright);
		}

		/// <summary>
		/// LayeredPngReaderZbgΰޏڍ֘ ݒ, A{݌@\Ύݒ
		/// </summary>
		/// <param name="strSoft">CŜ𜁫ϊ󋋋(j</param>
		unsafe public void SetSoftwareName(string strSoft)
		{
			//  [gۏof0ۂo 
			if( m_pSoftware != null )
			{
				Marshal.FreeHGlobal(new IntPtr(m_pSoftware));
				m_pSoftware	= null;
			}

			// Same pattern as SetAuthor, with m_pSoftware owning the buffer.
			m_pSoftware	= UnicodeStringToAnsi(strSoft);
			PngNative.SetSoftwareName(m_pSaver, m_pSoftware);
		}

		/// <summary>
		/// LayeredPngReaderZbg - ΰޏڍ֘ ݒ, A֘f
		/// </summary>
		/// <param name="strDisclaimer">Ӑୢf[^PՂt^C[O]j</param>
		unsafe public void SetDisclaimer(string strDisclaimer)
		{
			//  [gۏof0ۂo 
			if( m_pDisclaimer != null )
			{
				Marshal.FreeHGlobal(new IntPtr(m_pDisclaimer));
				m_pDisclaimer	= null;
			}

			// Same pattern as SetAuthor, with m_pDisclaimer owning the buffer.
			m_pDisclaimer	= UnicodeStringToAnsi(strDisclaimer);
			PngNative.SetDisclaimer(m_pSaver, m_pDisclaimer);
		}

		/// <summary>
		/// LayeredPngReaderZbg - ΰޏڍ֘ ݒ, Aӎ֘̌ݒ
		/// </summary>
		/// <param name="strWarning">ӎ̐Ȕɐ(j</param>
		unsafe public void SetWarning(string strWarning)
		{
			//  [gۏof0ۂo 
			if( m_pWarning != null )
			{
				Marshal.FreeHGlobal(new IntPtr(m_pWarning));
				m_pWarning	= null;
			}

			// Same pattern as SetAuthor, with m_pWarning owning the buffer.
			m_pWarning	= UnicodeStringToAnsi(strWarning);
			PngNative.SetWarning(m_pSaver, m_pWarning);
		}

		/// <summary>
		/// LayeredPngReaderZbg - ΰޏڍ֘ Aݒ, AHÓxݒ
		/// </summary>
		/// <param name="strSource">􁫑ΪꍇÁ̤(j</param>
		unsafe public void SetSource(string strSource)
		{
			//  [gۏof0ۂo 
			if( m_pSource != null )
			{
				Marshal.FreeHGlobal(new IntPtr(m_pSource));
				m_pSource	= null;
			}

			// Same pattern as SetAuthor, with m_pSource owning the buffer.
			m_pSource	= UnicodeStringToAnsi(strSource);
			PngNative.SetSource(m_pSaver, m_pSource);
		}

		/// <summary>
		/// LayeredPngReaderZbg - ΰޏڍ֘Aݒ, W̃RgݒA
		/// </summary>
		/// <param name="strComment">ؑւŭСSʑn</param>
		unsafe public void SetComment(string strComment)
		{
			//  [gۏof0ۂo 
			if( m_pComment != null )
			{
				Marshal.FreeHGlobal(new IntPtr(m_pComment));
				m_pComment	= null;
			}

			// Same pattern as SetAuthor, with m_pComment owning the buffer.
			m_pComment	= UnicodeStringToAnsi(strComment);
			PngNative.SetComment(m_pSaver, m_pComment);
		}

		/// <summary>
		/// LayeredPngReader - Ϳ^f[^, Ͻނꍇ̑OÏڽݒ(^}CXe[vLA ON)
		/// </summary>
		/// <param name="bInsert">true ^FݽFInsert</param>
		unsafe public void InsertTimeData(bool bInsert)
		{
			// Passes the flag to the native saver unchanged.
			PngNative.InsertTimeData(m_pSaver, bInsert);
		}

		protected override void Dispose(bool bDisposing)
		{
			// On the managed path, Release frees the saver and all metadata buffers. The finally
			// block disposes the base class even if Release throws.
			if( bDisposing )
			{
				try
				{
					Release();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				// The finalizer path does not call Release, so m_pSaver and the metadata buffers
				// are freed only when Dispose is called explicitly.
				base.Dispose(false);
			}
		}
	}
}
