/*
 * Implements a layered PNG reader and saver on objects allocated in unmanaged memory, keeping each
 * object's managed state in a static map keyed by its address. A reader loads a PNG from a file or
 * a buffer and decodes the main image. It keeps the tEXt chunks and the private chunks pinned, so
 * callers can read them by pointer, and sorts the private chunks by type into AlphaDIB, FigureData
 * or raw. A saver stocks layer chunks and text pointers; SavePNG then encodes a bitmap with GDI+
 * and splices tEXt, tIME and the stocked chunks in before IEND. Objects come from New and go back
 * to Delete, which disposes their state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace PritaVel
{
	#region tagLayerHeader --- public

	/// <summary>
	/// The native layer header, written at the start of each layer chunk.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public unsafe struct tagLayerHeader
	{
		/// <summary>
		/// AddAlphaDIB and AddFigureData copy this struct byte for byte into layer chunks, and
		/// GetLayerData reads it back by a pointer cast, so its field order and types fix the file
		/// layout.
		/// </summary>
		public int			nLayerNo;
		public bool			bVisible;
		public bool			bLocked;
		public bool			bIsDirty;
		public LayerType	enLayerType;
		/// <summary>
		/// New zero-fills this buffer and LayerHeader copies at most 255 name bytes, so the last
		/// byte stays a terminator.
		/// </summary>
		public fixed sbyte	szLayerName[256];
	}

	#endregion

	#region CLayeredPngReader / CLayeredPngSaver --- public

	/// <summary>
	/// Native reader; its state is kept by PngNative under the object's pointer.
	/// </summary>
	public struct CLayeredPngReader
	{
		/// <summary>
		/// Each value is an index into s_arChunkType, so the order here fixes which chunk type each
		/// kind reads and writes.
		/// </summary>
		public enum tagUnknownChunkType
		{
			AlphaDIB,
			FigureData,
			RawData
		}
	}

	/// <summary>
	/// Native saver; it keeps the text pointers it is given, its stocked chunks are kept by
	/// PngNative under the object's pointer.
	/// </summary>
	public unsafe struct CLayeredPngSaver
	{
		/// <summary>
		/// Pointers to ANSI text that the caller keeps alive; they are read only when SavePNG runs,
		/// and a null pointer leaves that text out.
		/// </summary>
		internal sbyte*		m_pAuthor;
		internal sbyte*		m_pTitle;
		internal sbyte*		m_pDescription;
		internal sbyte*		m_pCopyright;
		internal sbyte*		m_pSoftware;
		internal sbyte*		m_pDisclaimer;
		internal sbyte*		m_pWarning;
		internal sbyte*		m_pSource;
		internal sbyte*		m_pComment;
		/// <summary>
		/// Set by InsertTimeData; when true, SavePNG adds a tIME chunk.
		/// </summary>
		internal bool		m_bInsertTime;
	}

	#endregion

	#region PngNative --- public

	/// <summary>
	/// The native layer of the layered PNG file: objects in unmanaged memory, one static call each.
	/// </summary>
	public static unsafe class PngNative
	{
		#region Variable

		/// <summary>
		/// Managed state of each native object, keyed by its address: a ReaderState for a reader, a
		/// ChunkList for a saver. State creates it on first use, only Delete removes it, and every
		/// access locks the map.
		/// </summary>
		private static readonly Dictionary<IntPtr, IDisposable>	s_mapState	= new Dictionary<IntPtr, IDisposable>();

		// PNG keywords of the saver's texts, in the order of CLayeredPngSaver's fields.
		private static readonly string[]	s_arTextKey		= { "Author", "Title", "Description", "Copyright", "Software", "Disclaimer", "Warning", "Source", "Comment" };
		// Chunk type of each tagUnknownChunkType; RawData chunks keep their own.
		private static readonly string[]	s_arChunkType	= { "alDb", "fiGd", null };
		/// <summary>
		/// The PNG file signature, compared with the first eight bytes in Load.
		/// </summary>
		private static readonly byte[]		s_arSignature	= { 137, 80, 78, 71, 13, 10, 26, 10 };
		/// <summary>
		/// Table for the CRC-32 that WriteChunk puts after each chunk.
		/// </summary>
		private static readonly uint[]		s_arCrcTable	= MakeCrcTable();

		#endregion

		#region Chunk

		/// <summary>
		/// One chunk; its type (ANSI, NUL-terminated) and data stay pinned until Dispose.
		/// </summary>
		private sealed class PngChunk : IDisposable
		{
			/// <summary>
			/// Null for a RawData chunk added through SetUnknownChunk; Kind then yields RawData and
			/// Type yields null.
			/// </summary>
			public readonly string	m_strType;
			public readonly byte[]	m_arData;
			private GCHandle		m_hType;
			private GCHandle		m_hData;

			public PngChunk( string strType, byte[] arData )
			{
				m_strType	= strType;
				m_arData	= arData;
				if( strType != null )
				{
					m_hType	= GCHandle.Alloc( Encoding.ASCII.GetBytes( strType + "\0" ), GCHandleType.Pinned );
				}
				// Pinned so that Data can hand out a pointer that stays valid until Dispose; the
				// array is held as given.
				m_hData		= GCHandle.Alloc( arData, GCHandleType.Pinned );
			}

			public CLayeredPngReader.tagUnknownChunkType Kind
			{
				get
				{
					// Both a null type and any unlisted type come out as RawData: null finds the
					// null entry at index 2, and an unlisted type gives -1. Example: alDb gives 0,
					// AlphaDIB.
					int		nKind	= Array.IndexOf( s_arChunkType, m_strType );
					return	nKind < 0 ? CLayeredPngReader.tagUnknownChunkType.RawData : (CLayeredPngReader.tagUnknownChunkType)nKind;
				}
			}
			public sbyte* Type
			{
				get{ return m_hType.IsAllocated ? (sbyte*)m_hType.AddrOfPinnedObject() : null; }
			}
			public byte* Data
			{
				get{ return (byte*)m_hData.AddrOfPinnedObject(); }
			}

			public void Dispose()
			{
				if( m_hType.IsAllocated )
				{
					m_hType.Free();
				}
				if( m_hData.IsAllocated )
				{
					m_hData.Free();
				}
			}
		}

		private sealed class ChunkList : List<PngChunk>, IDisposable
		{
			/// <summary>
			/// Disposes each chunk, then empties the list, so the same list object stays usable
			/// afterwards.
			/// </summary>
			public void Dispose()
			{
				foreach( PngChunk chunk in this )
				{
					chunk.Dispose();
				}
				Clear();
			}
		}

		private sealed class ReaderState : IDisposable
		{
			/// <summary>
			/// Private chunks in file order; a chunk's position here is the nIndex that
			/// GetUnknownPointer, GetUnknownSize and GetChunkType take.
			/// </summary>
			public readonly ChunkList	m_lstUnknown	= new ChunkList();
			// tEXt chunks: the type is the keyword, the data the NUL-terminated text.
			public readonly ChunkList	m_lstText		= new ChunkList();
			public Bitmap				m_bmpMain;

			/// <summary>
			/// Leaves the object reusable, because the lists are emptied rather than dropped; Load
			/// relies on this when it starts by disposing.
			/// </summary>
			public void Dispose()
			{
				m_lstUnknown.Dispose();
				m_lstText.Dispose();
				if( m_bmpMain != null )
				{
					m_bmpMain.Dispose();
					m_bmpMain	= null;
				}
			}
		}

		#endregion

		#region Object

		public static T* New<T>() where T : unmanaged
		{
			// AllocHGlobal memory is not zeroed, so the object is cleared to its default before
			// use.
			T*	pNew	= (T*)Marshal.AllocHGlobal( sizeof(T) );
			*pNew		= default(T);

			return	pNew;
		}

		/// <summary>
		/// Frees an object made by New, with the state kept under it; null does nothing.
		/// </summary>
		public static void Delete( void* pObject )
		{
			if( pObject == null )
				return;

			IDisposable	objState;
			// The entry is taken out under the lock but disposed outside it.
			lock( s_mapState )
			{
				if( s_mapState.TryGetValue( (IntPtr)pObject, out objState ) )
				{
					s_mapState.Remove( (IntPtr)pObject );
				}
			}
			// An object never passed to State has no entry, and only its memory is freed.
			if( objState != null )
			{
				objState.Dispose();
			}

			Marshal.FreeHGlobal( (IntPtr)pObject );
		}

		private static T State<T>( void* pObject ) where T : IDisposable, new()
		{
			lock( s_mapState )
			{
				IDisposable	objState;
				// The first call for an address creates its state, so one address must always be
				// used with the same state type, or the cast below throws.
				if( !s_mapState.TryGetValue( (IntPtr)pObject, out objState ) )
				{
					objState	= new T();
					s_mapState.Add( (IntPtr)pObject, objState );
				}

				return	(T)objState;
			}
		}

		private static PngChunk Unknown( CLayeredPngReader* pReader, int nIndex )
		{
			ChunkList	lstUnknown	= State<ReaderState>( pReader ).m_lstUnknown;

			// An index out of range yields null, which the public getters turn into RawData, null
			// or 0.
			return	( nIndex >= 0 && nIndex < lstUnknown.Count ) ? lstUnknown[nIndex] : null;
		}

		#endregion

		#region Reader

		public static bool OpenPngFile( CLayeredPngReader* pReader, sbyte* pFileName )
		{
			try
			{
				// The name is read as ANSI; a missing or unreadable file, or a failed load, yields
				// false.
				return	Load( State<ReaderState>( pReader ), File.ReadAllBytes( Marshal.PtrToStringAnsi( (IntPtr)pFileName ) ) );
			}
			catch( Exception )
			{
				// The file can't be read.
				return	false;
			}
		}

		public static void ClosePngFile( CLayeredPngReader* pReader )
		{
			// Disposes the state but keeps its entry, so the reader can load again; Delete removes
			// the entry.
			State<ReaderState>( pReader ).Dispose();
		}

		public static bool SetPngFromMem( CLayeredPngReader* pReader, byte* pData, int nDataSize )
		{
			// The buffer is copied, so the caller may free it once this returns.
			byte[]	arPng	= new byte[nDataSize];
			Marshal.Copy( (IntPtr)pData, arPng, 0, nDataSize );

			return	Load( State<ReaderState>( pReader ), arPng );
		}

		public static void EndReadPngFromMem( CLayeredPngReader* pReader )
		{
			ClosePngFile( pReader );
		}

		/// <summary>
		/// Replaces what the reader holds with a copy of the PNG; false when it is not a PNG.
		/// </summary>
		private static bool Load( ReaderState state, byte[] arPng )
		{
			// Clears what an earlier load left before anything else, so a failed load leaves the
			// reader empty.
			state.Dispose();

			try
			{
				for( int i = 0; i < s_arSignature.Length; i++ )
				{
					// A buffer shorter than the signature throws here and ends in the catch.
					if( arPng[i] != s_arSignature[i] )
						return	false;
				}

				// The whole file is decoded as the main image first; a file GDI+ can't decode
				// throws and fails the load.
				state.m_bmpMain	= PngUtil.PngToBitmap( arPng );

				// Each chunk needs 12 bytes besides its data: length, type and CRC; the CRC is
				// stepped over, not checked.
				for( int nPos = s_arSignature.Length; nPos + 12 <= arPng.Length; )
				{
					// Big-endian length. A length with the top bit set is negative and makes the
					// allocation throw; a length past the end of the buffer makes the copy throw;
					// both fail the load.
					int		nSize	= ( arPng[nPos] << 24 ) | ( arPng[nPos + 1] << 16 ) | ( arPng[nPos + 2] << 8 ) | arPng[nPos + 3];
					string	strType	= Encoding.ASCII.GetString( arPng, nPos + 4, 4 );
					byte[]	arData	= new byte[nSize];
					Buffer.BlockCopy( arPng, nPos + 8, arData, 0, nSize );

					// Position of the first NUL, which ends a tEXt keyword; 0 or -1 means no
					// keyword, and such a tEXt chunk is dropped.
					int		nKey	= Array.IndexOf( arData, (byte)0 );
					if( strType == "tEXt" && nKey > 0 )
					{
						// The text with a NUL after it.
						byte[]	arText	= new byte[nSize - nKey];
						// For the data Title, NUL, Hi (8 bytes), nKey is 5 and arText is 3 bytes:
						// H, i and the zero left as the terminator GetText hands out.
						Buffer.BlockCopy( arData, nKey + 1, arText, 0, nSize - nKey - 1 );
						// The keyword becomes the chunk's type, which GetText matches.
						state.m_lstText.Add( new PngChunk( Encoding.ASCII.GetString( arData, 0, nKey ), arText ) );
					}
					else if( ( arPng[nPos + 5] & 0x20 ) != 0 )
					{
						// Second letter lower case: a private chunk.
						state.m_lstUnknown.Add( new PngChunk( strType, arData ) );
					}

					// Steps past length, type, data and CRC; IEND, of length 0, advances 12, and
					// the loop ends once fewer than 12 bytes remain.
					nPos	+= nSize + 12;
				}

				return	true;
			}
			catch( Exception )
			{
				// Not a PNG, or a broken one.
				state.Dispose();
				return	false;
			}
		}

		public static bool IsUniquePNG( CLayeredPngReader* pReader )
		{
			foreach( PngChunk chunk in State<ReaderState>( pReader ).m_lstUnknown )
			{
				// True as soon as one private chunk is alDb or fiGd; a file with none, or with
				// only other private chunks, gives false.
				if( chunk.Kind != CLayeredPngReader.tagUnknownChunkType.RawData )
					return	true;
			}

			return	false;
		}

		public static int GetNumOfUnknown( CLayeredPngReader* pReader )
		{
			// Counts private chunks from the file plus any added by SetUnknownChunk.
			return	State<ReaderState>( pReader ).m_lstUnknown.Count;
		}

		/// <summary>
		/// RawData also for an index that has no chunk.
		/// </summary>
		public static CLayeredPngReader.tagUnknownChunkType GetChunkType( CLayeredPngReader* pReader, int nIndex )
		{
			PngChunk	chunk	= Unknown( pReader, nIndex );

			return	chunk == null ? CLayeredPngReader.tagUnknownChunkType.RawData : chunk.Kind;
		}

		public static byte* GetUnknownPointer( CLayeredPngReader* pReader, int nIndex )
		{
			PngChunk	chunk	= Unknown( pReader, nIndex );

			return	chunk == null ? null : chunk.Data;
		}

		public static ulong GetUnknownSize( CLayeredPngReader* pReader, int nIndex )
		{
			PngChunk	chunk	= Unknown( pReader, nIndex );

			// The whole chunk data, layer header included; LayeredPngReader subtracts the header
			// to get the payload size.
			return	chunk == null ? 0 : (ulong)chunk.m_arData.Length;
		}

		public static sbyte* GetUnknownType( CLayeredPngReader* pReader, int nIndex )
		{
			PngChunk	chunk	= Unknown( pReader, nIndex );

			return	chunk == null ? null : chunk.Type;
		}

		public static void SetUnknownChunk( CLayeredPngReader* pReader, CLayeredPngReader.tagUnknownChunkType tType, byte* pData, ulong ulSize )
		{
			// The data is copied; RawData has no entry in s_arChunkType, so such a chunk gets a
			// null type.
			State<ReaderState>( pReader ).m_lstUnknown.Add( new PngChunk( s_arChunkType[(int)tType], ToArray( pData, (int)ulSize ) ) );
		}

		public static void ReleaseUnknownChunk( CLayeredPngReader* pReader )
		{
			// Drops every private chunk and unpins its memory, so pointers from GetUnknownPointer
			// or GetUnknownType are no longer valid afterwards.
			State<ReaderState>( pReader ).m_lstUnknown.Dispose();
		}

		public static bool GetMainImage( CLayeredPngReader* pReader, HDC__* hDC, int x, int y )
		{
			// Null until a load succeeds, which gives false.
			Bitmap	bmpMain	= State<ReaderState>( pReader ).m_bmpMain;
			if( bmpMain == null )
				return	false;

			using( Graphics g = Graphics.FromHdc( (IntPtr)hDC ) )
			{
				// Drawn at its own size, with its top-left corner at x, y.
				g.DrawImage( bmpMain, new Rectangle( x, y, bmpMain.Width, bmpMain.Height ) );
			}

			return	true;
		}

		private static sbyte* GetText( CLayeredPngReader* pReader, string strKey )
		{
			foreach( PngChunk chunk in State<ReaderState>( pReader ).m_lstText )
			{
				// The first tEXt with that keyword wins; the pointer is to the pinned
				// NUL-terminated text and is valid until the reader is closed, reloaded or
				// deleted.
				if( chunk.m_strType == strKey )
					return	(sbyte*)chunk.Data;
			}

			return	null;
		}

		/// <summary>
		/// Each getter returns null when the file has no tEXt with that keyword.
		/// </summary>
		public static sbyte* GetAuthor( CLayeredPngReader* pReader )		{ return GetText( pReader, "Author" );		}
		public static sbyte* GetTitle( CLayeredPngReader* pReader )			{ return GetText( pReader, "Title" );		}
		public static sbyte* GetDescription( CLayeredPngReader* pReader )	{ return GetText( pReader, "Description" );	}
		public static sbyte* GetCopyright( CLayeredPngReader* pReader )		{ return GetText( pReader, "Copyright" );	}
		public static sbyte* GetSoftwareName( CLayeredPngReader* pReader )	{ return GetText( pReader, "Software" );	}
		public static sbyte* GetDisclaimer( CLayeredPngReader* pReader )	{ return GetText( pReader, "Disclaimer" );	}
		public static sbyte* GetWarning( CLayeredPngReader* pReader )		{ return GetText( pReader, "Warning" );		}
		public static sbyte* GetSource( CLayeredPngReader* pReader )		{ return GetText( pReader, "Source" );		}
		public static sbyte* GetComment( CLayeredPngReader* pReader )		{ return GetText( pReader, "Comment" );		}

		#endregion

		#region Saver

		/// <summary>
		/// Header, width, height and bytes per pixel, then the rows, top row first, deflated.
		/// </summary>
		public static bool AddAlphaDIB( CLayeredPngSaver* pSaver, tagLayerHeader* pHeader, tBITMAPDATA* pBitmap )
		{
			// Bytes per pixel from the format: 24 bits give 3 and 32 give 4; any other size fails.
			int		nBytes	= Image.GetPixelFormatSize( pBitmap->PixelFormat ) / 8;
			if( nBytes != 3 && nBytes != 4 )
				return	false;

			using( MemoryStream msData = new MemoryStream() )
			{
				// The header is copied raw, then width, height and bytes per pixel follow as three
				// ints in machine byte order; GetAlphaDIB reads them back through an int pointer
				// and starts the rows 12 bytes later.
				msData.Write( ToArray( (byte*)pHeader, sizeof(tagLayerHeader) ), 0, sizeof(tagLayerHeader) );
				foreach( int nValue in new int[]{ pBitmap->Width, pBitmap->Height, nBytes } )
				{
					msData.Write( BitConverter.GetBytes( nValue ), 0, 4 );
				}

				// leaveOpen keeps msData usable; the deflate stream must be disposed before
				// ToArray so that its last block is written.
				using( DeflateStream dsRows = new DeflateStream( msData, CompressionMode.Compress, true ) )
				{
					for( int y = 0; y < pBitmap->Height; y++ )
					{
						// Only Width * nBytes of each row is kept, which drops the stride padding:
						// width 10 at 3 bytes with stride 32 stores 30 bytes a row. Rows go in
						// memory order from Scan0.
						byte[]	arRow	= ToArray( pBitmap->Scan0 + y * pBitmap->Stride, pBitmap->Width * nBytes );
						dsRows.Write( arRow, 0, arRow.Length );
					}
				}

				// The chunk is only stocked here; SavePNG writes it.
				State<ChunkList>( pSaver ).Add( new PngChunk( s_arChunkType[(int)CLayeredPngReader.tagUnknownChunkType.AlphaDIB], msData.ToArray() ) );
			}

			return	true;
		}

		public static bool AddFigureData( CLayeredPngSaver* pSaver, tagLayerHeader* pHeader, byte* pData, ulong ulSize )
		{
			// The header followed by the caller's bytes, both copied, so neither pointer is kept.
			byte[]	arData	= new byte[sizeof(tagLayerHeader) + (int)ulSize];
			Marshal.Copy( (IntPtr)pHeader, arData, 0, sizeof(tagLayerHeader) );
			Marshal.Copy( (IntPtr)pData, arData, sizeof(tagLayerHeader), (int)ulSize );

			State<ChunkList>( pSaver ).Add( new PngChunk( s_arChunkType[(int)CLayeredPngReader.tagUnknownChunkType.FigureData], arData ) );

			return	true;
		}

		/// <summary>
		/// A chunk of the caller's; false unless its type has four letters.
		/// </summary>
		public static bool AddChunk( CLayeredPngSaver* pSaver, byte* pData, ulong ulSize, sbyte* pType )
		{
			string	strType	= Marshal.PtrToStringAnsi( (IntPtr)pType );
			// Only the length is checked; the text is used as the chunk type as it is.
			if( strType.Length != 4 )
				return	false;

			State<ChunkList>( pSaver ).Add( new PngChunk( strType, ToArray( pData, (int)ulSize ) ) );

			return	true;
		}

		public static int GetUnknownChunkDataNum( CLayeredPngSaver* pSaver )
		{
			// Stocked chunks stay after SavePNG; only Delete disposes them.
			return	State<ChunkList>( pSaver ).Count;
		}

		public static ulong GetUnknownChunkDataSize( CLayeredPngSaver* pSaver, int nIndex )
		{
			ChunkList	lstStock	= State<ChunkList>( pSaver );

			return	( nIndex >= 0 && nIndex < lstStock.Count ) ? (ulong)lstStock[nIndex].m_arData.Length : 0;
		}

		public static byte* GetUnknownChunkData( CLayeredPngSaver* pSaver, int nIndex )
		{
			ChunkList	lstStock	= State<ChunkList>( pSaver );

			return	( nIndex >= 0 && nIndex < lstStock.Count ) ? lstStock[nIndex].Data : null;
		}

		/// <summary>
		/// Only the pointer is kept, so the text must stay valid until SavePNG reads it.
		/// </summary>
		public static void SetAuthor( CLayeredPngSaver* pSaver, sbyte* pText )			{ pSaver->m_pAuthor		= pText; }
		public static void SetTitle( CLayeredPngSaver* pSaver, sbyte* pText )			{ pSaver->m_pTitle			= pText; }
		public static void SetDescription( CLayeredPngSaver* pSaver, sbyte* pText )		{ pSaver->m_pDescription	= pText; }
		public static void SetCopyright( CLayeredPngSaver* pSaver, sbyte* pText )		{ pSaver->m_pCopyright		= pText; }
		public static void SetSoftwareName( CLayeredPngSaver* pSaver, sbyte* pText )	{ pSaver->m_pSoftware		= pText; }
		public static void SetDisclaimer( CLayeredPngSaver* pSaver, sbyte* pText )		{ pSaver->m_pDisclaimer	= pText; }
		public static void SetWarning( CLayeredPngSaver* pSaver, sbyte* pText )			{ pSaver->m_pWarning		= pText; }
		public static void SetSource( CLayeredPngSaver* pSaver, sbyte* pText )			{ pSaver->m_pSource		= pText; }
		public static void SetComment( CLayeredPngSaver* pSaver, sbyte* pText )			{ pSaver->m_pComment		= pText; }

		public static void InsertTimeData( CLayeredPngSaver* pSaver, bool bInsert )
		{
			pSaver->m_bInsertTime	= bInsert;
		}

		/// <summary>
		/// The bitmap as a plain PNG, with the texts, the time and the stocked chunks before IEND.
		/// </summary>
		public static bool SavePNG( CLayeredPngSaver* pSaver, sbyte* pFileName, HBITMAP__* hBitmap )
		{
			try
			{
				byte[]	arPng;
				// GDI+ encodes the bitmap from the handle into a complete PNG held in memory.
				using( Bitmap bmpMain = Image.FromHbitmap( (IntPtr)hBitmap ) )
				using( MemoryStream msPng = new MemoryStream() )
				{
					bmpMain.Save( msPng, ImageFormat.Png );
					arPng	= msPng.ToArray();
				}

				// An existing file is replaced.
				using( FileStream fsOut = new FileStream( Marshal.PtrToStringAnsi( (IntPtr)pFileName ), FileMode.Create ) )
				{
					// Everything but IEND, the encoder's last 12 bytes.
					fsOut.Write( arPng, 0, arPng.Length - 12 );

					// Same order as s_arTextKey, so index i pairs each pointer with its keyword.
					sbyte*[]	arText	= { pSaver->m_pAuthor, pSaver->m_pTitle, pSaver->m_pDescription, pSaver->m_pCopyright, pSaver->m_pSoftware,
										pSaver->m_pDisclaimer, pSaver->m_pWarning, pSaver->m_pSource, pSaver->m_pComment };
					for( int i = 0; i < arText.Length; i++ )
					{
						if( arText[i] != null )
						{
							byte[]	arKey	= Encoding.ASCII.GetBytes( s_arTextKey[i] + "\0" );
							// Keyword, NUL, then the text re-encoded with the system ANSI code
							// page, with no trailing NUL.
							byte[]	arValue	= Encoding.Default.GetBytes( Marshal.PtrToStringAnsi( (IntPtr)arText[i] ) );
							byte[]	arData	= new byte[arKey.Length + arValue.Length];
							arKey.CopyTo( arData, 0 );
							arValue.CopyTo( arData, arKey.Length );
							WriteChunk( fsOut, "tEXt", arData );
						}
					}

					if( pSaver->m_bInsertTime )
					{
						// tIME holds UTC in seven bytes: a two-byte big-endian year, then month,
						// day, hour, minute and second.
						DateTime	dtNow	= DateTime.UtcNow;
						WriteChunk( fsOut, "tIME", new byte[]{ (byte)( dtNow.Year >> 8 ), (byte)dtNow.Year, (byte)dtNow.Month,
															(byte)dtNow.Day, (byte)dtNow.Hour, (byte)dtNow.Minute, (byte)dtNow.Second } );
					}

					// Stocked chunks are written in the order they were added.
					foreach( PngChunk chunk in State<ChunkList>( pSaver ) )
					{
						WriteChunk( fsOut, chunk.m_strType, chunk.m_arData );
					}

					// The encoder's own IEND closes the file after the added chunks.
					fsOut.Write( arPng, arPng.Length - 12, 12 );
				}

				return	true;
			}
			catch( Exception )
			{
				// The bitmap can't be encoded or the file can't be written.
				return	false;
			}
		}

		#endregion

		#region Helper

		private static byte[] ToArray( byte* pData, int nSize )
		{
			// Copies the bytes, so the result no longer depends on the native memory.
			byte[]	arData	= new byte[nSize];
			Marshal.Copy( (IntPtr)pData, arData, 0, nSize );

			return	arData;
		}

		/// <summary>
		/// Length, type, data and the CRC-32 of type and data.
		/// </summary>
		private static void WriteChunk( Stream sOut, string strType, byte[] arData )
		{
			byte[]	arHead	= new byte[8];
			PutUInt32( arHead, 0, (uint)arData.Length );
			// Exactly four characters are taken, so strType must have at least four.
			Encoding.ASCII.GetBytes( strType, 0, 4, arHead, 4 );

			uint	uCrc	= 0xFFFFFFFF;
			// The CRC covers type and data, from byte 4 of the head onward, but not the length.
			for( int i = 4; i < arHead.Length + arData.Length; i++ )
			{
				byte	b	= i < 8 ? arHead[i] : arData[i - 8];
				uCrc	= s_arCrcTable[( uCrc ^ b ) & 0xFF] ^ ( uCrc >> 8 );
			}

			byte[]	arCrc	= new byte[4];
			// Final inversion, as CRC-32 requires.
			PutUInt32( arCrc, 0, uCrc ^ 0xFFFFFFFF );

			sOut.Write( arHead, 0, arHead.Length );
			sOut.Write( arData, 0, arData.Length );
			sOut.Write( arCrc, 0, arCrc.Length );
		}

		private static void PutUInt32( byte[] arOut, int nPos, uint uValue )
		{
			for( int i = 0; i < 4; i++ )
			{
				// Big-endian: 266 (0x10A) becomes 00 00 01 0A.
				arOut[nPos + i]	= (byte)( uValue >> ( 24 - 8 * i ) );
			}
		}

		private static uint[] MakeCrcTable()
		{
			uint[]	arTable	= new uint[256];
			for( uint n = 0; n < 256; n++ )
			{
				uint	c	= n;
				for( int k = 0; k < 8; k++ )
				{
					// The reflected CRC-32 polynomial used by PNG; each entry is the CRC of one
					// byte value after eight shifts.
					c	= ( c & 1 ) != 0 ? 0xEDB88320 ^ ( c >> 1 ) : c >> 1;
				}
				arTable[n]	= c;
			}

			return	arTable;
		}

		#endregion
	}

	#endregion
}
