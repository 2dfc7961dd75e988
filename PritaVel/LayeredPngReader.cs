namespace PritaVel
{
	using System;
	using System.Runtime.InteropServices;

	unsafe public partial class LayeredPngReader : LayeredPng
	{
		/// <summary>
		/// Native reader that every call in this class forwards to; it is deleted and nulled only
		/// by Release.
		/// </summary>
		protected CLayeredPngReader*	m_pReader;

		/// <summary>
		/// Frees the native reader and nulls the field so a second release passes null to
		/// PngNative.Delete instead of a freed pointer.
		/// </summary>
		unsafe private void Release()
		{
			PngNative.Delete(m_pReader);

			m_pReader	= null;

			return;
		}

		/// <summary>
		/// PNG oeAbN
		/// </summary>
		/// <param name="strFileName">PNG t@CΉ</param>
		/// <returns>ł:true A:false</returns>
		unsafe public bool OpenFile(string strFileName)
		{
			if(	strFileName == null )
				return	false;

			sbyte *pFileName;

			// The native side takes a narrow ANSI path, so the name is converted into an unmanaged
			// buffer that this method owns and must free.
			pFileName	= UnicodeStringToAnsi(strFileName);
			if( pFileName == null )
				return	false;

			bool	fRet	= false;

			try
			{
				fRet	= PngNative.OpenPngFile(m_pReader, pFileName);
			}
			finally
			{
				// The buffer is freed whether OpenPngFile returns or throws, so the native reader
				// must not keep the path pointer after the call.
				if( pFileName != null )
				{
					// L̉
					Marshal.FreeHGlobal(new IntPtr(pFileName));
					pFileName	= null;
				}
			}

			return	fRet;
		}

		/// <summary>
		/// PNG oeAĚ
		/// </summary>
		unsafe public void CloseFile()
		{
			PngNative.ClosePngFile(m_pReader);
		}

		/// <summary>
		/// PNG(Memory)Ěoe
		/// </summary>
		/// <param name="arPngData">Buffer No.</param>
		/// <returns>ł:true, A:false</returns>
		unsafe public bool SetPngFromMem(byte[] arPngData)
		{
			if( arPngData == null )
				return	false;

			int		nDataSize;
			byte	*pData;

			// GetLength(0) of a one-dimensional array is its element count; an empty array is
			// rejected before any unmanaged allocation.
			nDataSize	= arPngData.GetLength(0);
			if( nDataSize <= 0 )
				return	false;

			// Memory m
			pData		= null;

			bool	bRet	= false;

			try
			{
				// Memory mF
				IntPtr	intData		= Marshal.AllocHGlobal(nDataSize);
				// AllocHGlobal throws on failure rather than returning zero, so the null check
				// mainly guards the cast.
				pData		= (byte *)intData;
				if( pData != null )
				{
					// The copy starts at the array's lower bound, which is zero for any byte[]
					// created in C#.
					Marshal.Copy(arPngData, arPngData.GetLowerBound(0), intData, nDataSize);
					// The unmanaged copy is freed in the finally block right after this call, so
					// the native reader must copy or finish parsing the data before it returns.
					bRet	= PngNative.SetPngFromMem(m_pReader, pData, nDataSize);
				}
			}
			finally
			{
				if( pData != null )
				{
					// Memory L
					Marshal.FreeHGlobal(new IntPtr(pData));
					pData	= null;
				}
			}

			return	bRet;
		}

		/// <summary>
		/// PNG(Memory)Ě oeI obt@đeLΕ
		/// </summary>
		unsafe public void EndReadPngFromMem()
		{
			// Pairs with SetPngFromMem and ends the in-memory read on the native side.
			PngNative.EndReadPngFromMem(m_pReader);
		}

		/// <summary>
		/// PNG f[^ΝLE[NEf[^O (LayeredPngf[^đݸH)
		/// </summary>
		/// <returns></returns>
		unsafe public bool IsUniquePNG()
		{
			return	PngNative.IsUniquePNG(m_pReader);
		}

		/// <summary>
		/// j[N`o^ChunkΜč
		/// </summary>
		/// <returns></returns>
		unsafe public int GetNumOfUnknown()
		{
			return	PngNative.GetNumOfUnknown(m_pReader);
		}

		/// <summary>
		/// w^CuChunkΜﾞ
		/// </summary>
		/// <param name="nIndex">CuChunk No.</param>
		/// <returns>[UCL}ꊇ`</returns>
		unsafe public UnknownChunkType GetChunkType(int nIndex)
		{
			// The native enum value is cast straight to UnknownChunkType, so the two enums must
			// keep the same numeric values.
			return	(UnknownChunkType)PngNative.GetChunkType(m_pReader, nIndex);
		}

		//=========================================
		//	`npO̎ζ
		//=========================================
		/// <summary>
		/// eCDIB  LayerHeaderž
		/// </summary>
		/// <param name="nIndex">[A]ԍ</param>
		/// <param name="pOutHeader">LayerHeader</param>
		/// <returns>LayerHeader Null Ή</returns>
		unsafe public System.Drawing.Bitmap GetAlphaDIB(int nIndex, ref LayerHeader pOutHeader)
		{
			//  Default - Bitmap[𐶬
			return GetAlphaDIB(nIndex, ref pOutHeader, true, false);
		}

		/// <summary>
		/// eCDIBật LayerHeaderž
		/// </summary>
		/// <param name="nIndex">[A]ԍ</param>
		/// <param name="pOutHeader">LayerHeader</param>
		/// <param name="bTopDown">penfBTopDownŸĚGbW@true:TopDownŹ</param>
		/// <returns>LayerHeader ABitmapNull Ή</returns>
		unsafe public System.Drawing.Bitmap GetAlphaDIB(int nIndex, ref LayerHeader pOutHeader, bool bTopDown)
		{
			// Overload that lets the caller pick row order while the fourth flag stays false.
			return	GetAlphaDIB(nIndex, ref pOutHeader, bTopDown, false);

		}


		/// <summary>
		/// w[Aideʐ)ĚOtBbNXԂݸ擾
		/// </summary>
		/// <param name="nIndex"></param>
		/// <param name="pOutHeader"></param>
		/// <returns></returns>
		unsafe public SerializeFigureObj[] GetFigureObject(int nIndex, ref LayerHeader pOutHeader)
		{
			// Same defaults as the two-argument GetAlphaDIB: top-down and false for the last flag.
			return GetFigureObject(nIndex, ref pOutHeader, true, false);
		}

		/// <summary>
		/// w[Aideʐ)ĚOtBbNXԂݸ擾
		/// </summary>
		/// <param name="nIndex"></param>
		/// <param name="pOutHeader"></param>
		/// <param name="bTopDown"></param>
		/// <returns></returns>
		unsafe public SerializeFigureObj[] GetFigureObject(int nIndex, ref LayerHeader pOutHeader, bool bTopDown)
		{
			return GetFigureObject(nIndex, ref pOutHeader, bTopDown, false);
		}

		/// <summary>
		/// w^CuChunkf[^CCf[^ĚݒA
		/// </summary>
		/// <param name="nIndex">CuChunk ԍ</param>
		/// <returns>ݒAf[^No[</returns>
		unsafe public IntPtr GetUnknownPointer(int nIndex)
		{
			// The pointer refers to memory held by the native reader; read it before
			// ReleaseUnknownChunk, CloseFile or Dispose.
			return	new IntPtr(PngNative.GetUnknownPointer(m_pReader,nIndex));
		}

		/// <summary>
		/// w^CuChunkf[^CYa
		/// </summary>
		/// <param name="nIndex">CuChunk ԍ</param>
		/// <returns>f[^CY</returns>
		unsafe public long GetUnknownSize(int nIndex)
		{
			// The native size is widened to long so large chunk sizes are not truncated.
			return	(long)PngNative.GetUnknownSize(m_pReader, nIndex);
		}

		/// <summary>
		/// w^CuChunkf[^lƂS^Аݒ֐
		/// </summary>
		/// <param name="nIndex">CuChunk ԍ</param>
		/// <returns>j[N`No</returns>
		unsafe public string GetUnknownType(int nIndex)
		{
			// The ANSI chunk-type string is copied into a managed string, so the result stays
			// valid after the reader is released.
			return	AnsiToUnicodeString(PngNative.GetUnknownType(m_pReader, nIndex));
		}


		/// <summary>
		/// CuChunk̐Ý
		/// </summary>
		/// <param name="ucType">CuChunk`[CL}ꊇ]</param>
		/// <param name="arData">ݒ肵f[^</param>
		/// <returns>ݒ تult@Null:false,:False:false)</returns>
		unsafe public bool SetUnknownChunk(UnknownChunkType ucType, byte[] arData)
		{
			if( arData == null )
				return	false;

			int		nDataSize;
			byte	*puDataSetting;

			nDataSize	= arData.GetLength(0);
			if( nDataSize <= 0 )
				return	false;

			// ݒpf[^m
			puDataSetting	= null;

			bool	bRet	= false;

			try
			{
				IntPtr	intData		= Marshal.AllocHGlobal(nDataSize);
				puDataSetting		= (byte *)intData;
				if( puDataSetting != null )
				{
					// A private copy is handed to the native call and freed in finally, so the
					// native side must copy it.
					Marshal.Copy(arData, arData.GetLowerBound(0), intData, nDataSize);

					PngNative.SetUnknownChunk(m_pReader, (CLayeredPngReader.tagUnknownChunkType)ucType, puDataSetting, (ulong)nDataSize);

					// Success is reported whenever the copy was made, because SetUnknownChunk
					// returns nothing to check.
					bRet	= true;
				}
			}
			finally
			{
				if( puDataSetting != null )
				{
					Marshal.FreeHGlobal(new IntPtr(puDataSetting));
					puDataSetting	= null;
				}
			}

			return	bRet;
		}

		/// <summary>
		/// CuChunk̊J
		/// </summary>
		unsafe public void ReleaseUnknownChunk()
		{
			PngNative.ReleaseUnknownChunk(m_pReader);
		}


		/// <summary>
		/// cCV`̕`
		/// </summary>
		/// <param name="hDC">CanoX(DDB)ւn</param>
		/// <param name="x">]EB`nWx</param>
		/// <param name="y">]EB`nWy</param>
		/// <returns>ultbyI:true Run:false)</returns>
		unsafe public bool GetMainImage(IntPtr hDC, int x, int y)
		{
			// hDC must be a valid device context handle; it is passed through without checks.
			return	PngNative.GetMainImage(m_pReader, (HDC__ *)hDC.ToPointer(), x, y);
		}


		/// <summary>
		/// LayeredPngReaderZbg - ΰޏڍ֘ApAeLXgdccseݒ
		/// </summary>
		/// <returns>Rٕ</returns>
		unsafe public string GetAuthor()
		{
			// All metadata getters convert the native ANSI text into a new managed string.
			return	AnsiToUnicodeString(PngNative.GetAuthor(m_pReader));
		}

		/// <summary>
		/// LayeredPngReaderZbg - ΰޏڍ֘  ݒ, ACݒ
		/// </summary>
		/// <returns>Rٕ</returns>
		unsafe public string GetTitle()
		{
			return	AnsiToUnicodeString(PngNative.GetTitle(m_pReader));
		}

		/// <summary>
		/// LayeredPngReaderZbg - ΰޏڍ֘ ݒ, Aݒ
		/// </summary>
		/// <returns>Rٕ</returns>
		unsafe public string GetDescription()
		{
			return	AnsiToUnicodeString(PngNative.GetDescription(m_pReader));
		}

		/// <summary>
		/// LayeredPngReaderZbgΰޏڍ֘Aݒ
		/// </summary>
		/// <returns>Rٕ</returns>
		unsafe public string GetCopyright()
		{
			return	AnsiToUnicodeString(PngNative.GetCopyright(m_pReader));
		}

		/// <summary>
		/// LayeredPngReaderZbgΰޏڍ֘ ݒ, A{݌@\Ύݒ
		/// </summary>
		/// <returns>Rٕ</returns>
		unsafe public string GetSoftwareName()
		{
			return	AnsiToUnicodeString(PngNative.GetSoftwareName(m_pReader));
		}

		/// <summary>
		/// LayeredPngReaderZbgΰޏڍ֘ ݒ, A֘f
		/// </summary>
		/// <returns>Rٕ</returns>
		unsafe public string GetDisclaimer()
		{
			return	AnsiToUnicodeString(PngNative.GetDisclaimer(m_pReader));
		}

		/// <summary>
		/// LayeredPngReaderZbg - ΰޏڍ֘ ݒ, Aӎ֘̌ݒ
		/// </summary>
		/// <returns>Rٕ</returns>
		unsafe public string GetWarning()
		{
			return	AnsiToUnicodeString(PngNative.GetWarning(m_pReader));
		}

		/// <summary>
		/// LayeredPngReaderZbg - ΰޏڍ֘ Aݒ, AHÓxݒ
		/// </summary>
		/// <returns>Rٕ</returns>
		unsafe public string GetSource()
		{
			return	AnsiToUnicodeString(PngNative.GetSource(m_pReader));
		}

		/// <summary>
		/// LayeredPngReaderZbg - ΰޏڍ֘Aݒ, W̃RgݒA
		/// </summary>
		/// <returns>Rٕ</returns>
		unsafe public string GetComment()
		{
			return	AnsiToUnicodeString(PngNative.GetComment(m_pReader));
		}

		protected override void Dispose(bool bDisposing)
		{
			// Managed disposal frees the native reader; the finally block makes sure the base
			// class is disposed even if Release throws.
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
				// The finalizer path does not call Release, so m_pReader is freed only when Dispose
				// is called explicitly.
				base.Dispose(false);
			}
		}
	}
}
