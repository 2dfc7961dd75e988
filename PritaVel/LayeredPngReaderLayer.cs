namespace PritaVel
{
	using System;
	using System.Drawing;
	using System.IO;
	using System.IO.Compression;
	using System.Runtime.Serialization.Formatters.Binary;

	/// <summary>
	/// Kind of an unknown chunk; the values are those of CLayeredPngReader.tagUnknownChunkType.
	/// </summary>
	public enum UnknownChunkType
	{
		AlphaDIB	= CLayeredPngReader.tagUnknownChunkType.AlphaDIB,
		FigureData	= CLayeredPngReader.tagUnknownChunkType.FigureData,
		RawData		= CLayeredPngReader.tagUnknownChunkType.RawData
	}

	unsafe public partial class LayeredPngReader
	{
		public LayeredPngReader()
		{
			m_pReader	= PngNative.New<CLayeredPngReader>();
		}

		/// <summary>
		/// Layer chunk nIndex of the kind given: fills pOutHeader and returns what follows the
		/// header, null when the chunk is not of that kind.
		/// </summary>
		unsafe private byte* GetLayerData(int nIndex, CLayeredPngReader.tagUnknownChunkType tType, ref LayerHeader pOutHeader, out long lnSize)
		{
			lnSize	= GetUnknownSize(nIndex) - sizeof(tagLayerHeader);
			if( PngNative.GetChunkType(m_pReader, nIndex) != tType || lnSize < 0 )
				return	null;

			tagLayerHeader*	pHeader	= (tagLayerHeader*)PngNative.GetUnknownPointer(m_pReader, nIndex);
			pOutHeader	= new LayerHeader(pHeader->nLayerNo, pHeader->bVisible, pHeader->bLocked, pHeader->bIsDirty,
										pHeader->enLayerType, AnsiToUnicodeString(pHeader->szLayerName));

			return	(byte*)(pHeader + 1);
		}

		/// <summary>
		/// AlphaDIB layer nIndex as a Bitmap, with its LayerHeader; null when it is not one.
		/// </summary>
		/// <param name="bReserved">reserved; changes nothing</param>
		unsafe public Bitmap GetAlphaDIB(int nIndex, ref LayerHeader pOutHeader, bool bTopDown, bool bReserved)
		{
			long	lnSize;
			byte*	pData	= GetLayerData(nIndex, CLayeredPngReader.tagUnknownChunkType.AlphaDIB, ref pOutHeader, out lnSize);
			if( pData == null )
				return	null;

			// Width, height and bytes per pixel, then the deflated rows.
			int*	pInfo	= (int*)pData;
			using( MemoryStream msRows = new MemoryStream() )
			using( DeflateStream dsRows = new DeflateStream(new UnmanagedMemoryStream(pData + 12, lnSize - 12), CompressionMode.Decompress) )
			{
				dsRows.CopyTo(msRows);

				return	PngUtil.UnzipBitmap(msRows.ToArray(), pInfo[0], pInfo[1], pInfo[2] == 4, bTopDown, bReserved);
			}
		}

		/// <summary>
		/// Figures of FigureData layer nIndex, with its LayerHeader; null when it is not one.
		/// </summary>
		/// <param name="bTopDown">false: each figure's BitmapImage is turned upside down</param>
		/// <param name="bReserved">reserved; changes nothing</param>
		unsafe public SerializeFigureObj[] GetFigureObject(int nIndex, ref LayerHeader pOutHeader, bool bTopDown, bool bReserved)
		{
			long	lnSize;
			byte*	pData	= GetLayerData(nIndex, CLayeredPngReader.tagUnknownChunkType.FigureData, ref pOutHeader, out lnSize);
			if( pData == null )
				return	null;

			SerializeFigureObj[]	arFigure;
			using( UnmanagedMemoryStream msFigure = new UnmanagedMemoryStream(pData, lnSize) )
			{
				arFigure	= (SerializeFigureObj[])new BinaryFormatter().Deserialize(msFigure);
			}

			foreach( SerializeFigureObj figure in arFigure )
			{
				if( !bTopDown && figure.BitmapImage != null )
				{
					figure.BitmapImage.RotateFlip(RotateFlipType.RotateNoneFlipY);
				}
			}

			return	arFigure;
		}
	}
}
