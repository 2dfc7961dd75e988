/*
 * Round-trips layered PNG data through LayeredPngSaver and LayeredPngReader and checks PngUtil's
 * decoders. SaveSample writes a temp file holding two bitmap layers, a figure layer, a raw chunk,
 * nine text fields and a time stamp, and OpenSample opens it in a fresh reader from which each
 * test reads one part back. Readers address the extra chunks by the order they were stocked, so
 * StockLayers' order fixes the indexes the tests use. Other tests feed the saver's stocked chunks
 * straight into a reader, use probe subclasses to check that Dispose clears the native pointers,
 * and check that bad input gives false or null.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using PritaVel;
using Xunit;

namespace Tests
{
	public class LayeredPngTests
	{
		#region Sample

		/// <summary>
		/// Kept in setter order: SaveSample sets them from author first to comment last, and the
		/// getter test reads them back in that same order.
		/// </summary>
		private static readonly string[]	s_arText	= { "Ann", "Pond", "A pond", "(c) Ann", "Painter", "None", "Wet", "Sketch", "Hi" };

		// 4x3: red at (0,0), half transparent blue at (1,0), the rest opaque green.
		private static Bitmap Layer32()
		{
			// 32-bit ARGB so the half transparent pixel keeps its alpha of 128, which the
			// GetAlphaDIB test checks after the round trip.
			Bitmap	bmp	= new Bitmap( 4, 3, PixelFormat.Format32bppArgb );
			using( Graphics g = Graphics.FromImage( bmp ) )
			{
				g.Clear( Color.Lime );
			}
			bmp.SetPixel( 0, 0, Color.Red );
			bmp.SetPixel( 1, 0, Color.FromArgb( 128, 0, 0, 255 ) );
			return	bmp;
		}

		// 3x2, 24-bit: yellow at (0,0), navy at (0,1), the rest gray.
		private static Bitmap Layer24()
		{
			// 24-bit without alpha, to check that the reader gives the layer back as
			// Format24bppRgb.
			Bitmap	bmp	= new Bitmap( 3, 2, PixelFormat.Format24bppRgb );
			using( Graphics g = Graphics.FromImage( bmp ) )
			{
				g.Clear( Color.Gray );
			}
			bmp.SetPixel( 0, 0, Color.Yellow );
			bmp.SetPixel( 0, 1, Color.Navy );
			return	bmp;
		}

		// A 1x2 picture: red on top, blue below.
		private static Bitmap RedOverBlue()
		{
			// Two rows of different colour make a vertical flip visible: read without top-down
			// order, pixel (0,0) turns blue.
			Bitmap	bmp	= new Bitmap( 1, 2, PixelFormat.Format24bppRgb );
			bmp.SetPixel( 0, 0, Color.Red );
			bmp.SetPixel( 0, 1, Color.Blue );
			return	bmp;
		}

		/// <summary>
		/// Serializes an array of two figures with BinaryFormatter, the byte form StockFigureData
		/// takes and GetFigureObject turns back into objects; the first carries a shape type,
		/// point, colour and embedded bitmap, the second text and vertices.
		/// </summary>
		private static byte[] FigureBytes()
		{
			SerializeFigureObj	figImage	= new SerializeFigureObj();
			figImage.DrawShapeType	= 3;
			figImage.StartPoint		= new Point( 1, 2 );
			figImage.DrawColor		= Color.Orange;
			figImage.BitmapImage	= RedOverBlue();

			SerializeFigureObj	figText		= new SerializeFigureObj();
			figText.Text			= "hello";
			figText.VertexPoints	= new Point[]{ new Point( 5, 6 ) };

			using( MemoryStream ms = new MemoryStream() )
			{
				new BinaryFormatter().Serialize( ms, new SerializeFigureObj[]{ figImage, figText } );
				return	ms.ToArray();
			}
		}

		/// <summary>
		/// Stocks three chunks whose stock order becomes the reader's index: 0 is Ink (layer number
		/// 1), 1 is Paper (2) and 2 is Shapes (3). Header arguments run layer number, visible,
		/// locked, dirty, type, name.
		/// </summary>
		private static void StockLayers( LayeredPngSaver saver )
		{
			using( Bitmap bmp32 = Layer32() )
			using( Bitmap bmp24 = Layer24() )
			{
				Assert.True( saver.StockAlphaDIB( new LayerHeader( 1, true, false, true, LayerType.AlphaDIB, "Ink" ), bmp32 ) );
				Assert.True( saver.StockAlphaDIB( new LayerHeader( 2, false, true, false, LayerType.AlphaDIB, "Paper" ), bmp24 ) );
			}
			Assert.True( saver.StockFigureData( new LayerHeader( 3, true, true, false, LayerType.FigureData, "Shapes" ), FigureBytes() ) );
		}

		/// <summary>
		/// Two layers, a figure layer, a raw chunk, the nine texts and the time; Layer32 is the main picture.
		/// </summary>
		private static string SaveSample()
		{
			string	strPath	= Path.GetTempFileName();
			using( LayeredPngSaver saver = new LayeredPngSaver() )
			using( Bitmap bmpMain = Layer32() )
			{
				StockLayers( saver );
				// Stocked after the layers, so it becomes unknown chunk 3; its type must be four
				// letters, as a longer one is refused.
				Assert.True( saver.StockRawData( new byte[]{ 1, 2, 3 }, "raWd" ) );
				saver.SetAuthor( s_arText[0] );
				saver.SetTitle( s_arText[1] );
				saver.SetDescription( s_arText[2] );
				saver.SetCopyright( s_arText[3] );
				saver.SetSoftwareName( s_arText[4] );
				saver.SetDisclaimer( s_arText[5] );
				saver.SetWarning( s_arText[6] );
				saver.SetSource( s_arText[7] );
				saver.SetComment( s_arText[8] );
				// Writes a tIME chunk, whose year the first test reads from the file bytes.
				saver.InsertTimeData( true );
				// Layer32 becomes the main picture, the one an ordinary PNG decoder shows.
				Assert.True( saver.SavePNG( strPath, bmpMain.GetHbitmap() ) );
			}
			return	strPath;
		}

		/// <summary>
		/// The caller owns the returned reader and disposes it.
		/// </summary>
		private static LayeredPngReader OpenSample()
		{
			LayeredPngReader	reader	= new LayeredPngReader();
			Assert.True( reader.OpenFile( SaveSample() ) );
			return	reader;
		}

		/// <summary>
		/// Returns the first offset where the ASCII text occurs in the bytes, or -1. For a PNG
		/// chunk type name the data start four bytes after the match, since the type follows the
		/// four-byte length.
		/// </summary>
		private static int IndexOf( byte[] arData, string strText )
		{
			for( int i = 0; i + strText.Length <= arData.Length; i++ )
			{
				if( System.Text.Encoding.ASCII.GetString( arData, i, strText.Length ) == strText )
					return	i;
			}
			return	-1;
		}

		#endregion

		[Fact]
		public void SavePNG_WritesAPlainPngWithItsChunks()
		{
			string	strPath	= SaveSample();

			using( Bitmap bmp = new Bitmap( strPath ) )
			{
				Assert.Equal( new Size( 4, 3 ), bmp.Size );
				Assert.Equal( Color.Red.ToArgb(), bmp.GetPixel( 0, 0 ).ToArgb() );
			}

			byte[]	arFile	= File.ReadAllBytes( strPath );
			int		nTime	= IndexOf( arFile, "tIME" );
			// tIME data open with a two-byte big-endian year, so the year is the first data byte
			// times 256 plus the second.
			Assert.Equal( DateTime.UtcNow.Year, ( arFile[nTime + 4] << 8 ) | arFile[nTime + 5] );
			// IEND has no data, so only its four-byte CRC follows the type, which puts the type
			// eight bytes from the end.
			Assert.Equal( "IEND", System.Text.Encoding.ASCII.GetString( arFile, arFile.Length - 8, 4 ) );
			// The raw chunk's data, then the CRC-32 of its type and data.
			int		nRaw	= IndexOf( arFile, "raWd" );
			// nRaw + 4 skips the type name; the seven bytes are the three data bytes and the four
			// CRC bytes.
			Assert.Equal( new byte[]{ 1, 2, 3, 0xB1, 0xB9, 0xE8, 0x03 }, new ArraySegment<byte>( arFile, nRaw + 4, 7 ) );
		}

		[Fact]
		public void OpenFile_ListsTheUnknownChunksInOrder()
		{
			using( LayeredPngReader reader = OpenSample() )
			{
				Assert.True( reader.IsUniquePNG() );
				// Only the three layers and the raw chunk count, in stock order; the text and time
				// chunks are not among them.
				Assert.Equal( 4, reader.GetNumOfUnknown() );
				Assert.Equal( new[]{ UnknownChunkType.AlphaDIB, UnknownChunkType.AlphaDIB, UnknownChunkType.FigureData, UnknownChunkType.RawData },
							  new[]{ reader.GetChunkType( 0 ), reader.GetChunkType( 1 ), reader.GetChunkType( 2 ), reader.GetChunkType( 3 ) } );
				Assert.Equal( new[]{ "alDb", "alDb", "fiGd", "raWd" },
							  new[]{ reader.GetUnknownType( 0 ), reader.GetUnknownType( 1 ), reader.GetUnknownType( 2 ), reader.GetUnknownType( 3 ) } );

				Assert.Equal( 3, reader.GetUnknownSize( 3 ) );
				byte[]	arRaw	= new byte[3];
				// The pointer refers to native memory, so its bytes are copied out into a managed
				// array sized by GetUnknownSize.
				Marshal.Copy( reader.GetUnknownPointer( 3 ), arRaw, 0, 3 );
				Assert.Equal( new byte[]{ 1, 2, 3 }, arRaw );

				reader.CloseFile();
				Assert.Equal( 0, reader.GetNumOfUnknown() );
				Assert.False( reader.IsUniquePNG() );
			}
		}

		[Fact]
		public void GetAlphaDIB_GivesBothLayersWithTheirHeaders()
		{
			using( LayeredPngReader reader = OpenSample() )
			{
				LayerHeader	hdr	= null;
				// Index 0 is the first stocked chunk, whose header says layer number 1.
				using( Bitmap bmp = reader.GetAlphaDIB( 0, ref hdr ) )
				{
					Assert.Equal( new object[]{ 1, true, false, true, LayerType.AlphaDIB, "Ink" },
								  new object[]{ hdr.LayerNo, hdr.IsVisible, hdr.IsLocked, hdr.IsDirty, hdr.TypeOfLayer, hdr.LayerName } );
					Assert.Equal( PixelFormat.Format32bppArgb, bmp.PixelFormat );
					Assert.Equal( Color.Red.ToArgb(), bmp.GetPixel( 0, 0 ).ToArgb() );
					Assert.Equal( 128, bmp.GetPixel( 1, 0 ).A );
					Assert.Equal( Color.Lime.ToArgb(), bmp.GetPixel( 3, 2 ).ToArgb() );
				}

				using( Bitmap bmp = reader.GetAlphaDIB( 1, ref hdr ) )
				{
					Assert.Equal( new object[]{ 2, false, true, false, "Paper" },
								  new object[]{ hdr.LayerNo, hdr.IsVisible, hdr.IsLocked, hdr.IsDirty, hdr.LayerName } );
					Assert.Equal( PixelFormat.Format24bppRgb, bmp.PixelFormat );
					Assert.Equal( Color.Yellow.ToArgb(), bmp.GetPixel( 0, 0 ).ToArgb() );
					Assert.Equal( Color.Navy.ToArgb(), bmp.GetPixel( 0, 1 ).ToArgb() );
				}

				// Bottom-up: the last row comes first.
				using( Bitmap bmp = reader.GetAlphaDIB( 1, ref hdr, false ) )
				{
					// With two rows, navy from row 1 lands on row 0.
					Assert.Equal( Color.Navy.ToArgb(), bmp.GetPixel( 0, 0 ).ToArgb() );
				}
			}
		}

		[Fact]
		public void GetFigureObject_GivesTheFigures()
		{
			using( LayeredPngReader reader = OpenSample() )
			{
				LayerHeader				hdr			= null;
				// Index 2 counts every stocked chunk, not only figure ones, since Shapes was
				// stocked third.
				SerializeFigureObj[]	arFigure	= reader.GetFigureObject( 2, ref hdr );

				Assert.Equal( new object[]{ 3, LayerType.FigureData, "Shapes" }, new object[]{ hdr.LayerNo, hdr.TypeOfLayer, hdr.LayerName } );
				Assert.Equal( 2, arFigure.Length );
				Assert.Equal( 3, arFigure[0].DrawShapeType );
				Assert.Equal( new Point( 1, 2 ), arFigure[0].StartPoint );
				Assert.Equal( Color.Orange.ToArgb(), arFigure[0].DrawColor.ToArgb() );
				// The embedded bitmap survives BinaryFormatter, and in top-down order red stays on
				// row 0.
				Assert.Equal( Color.Red.ToArgb(), arFigure[0].BitmapImage.GetPixel( 0, 0 ).ToArgb() );
				Assert.Equal( "hello", arFigure[1].Text );
				Assert.Equal( new[]{ new Point( 5, 6 ) }, arFigure[1].VertexPoints );

				// bTopDown false turns each figure's picture upside down.
				Assert.Equal( Color.Blue.ToArgb(), reader.GetFigureObject( 2, ref hdr, false )[0].BitmapImage.GetPixel( 0, 0 ).ToArgb() );
			}
		}

		[Fact]
		public void Getters_GiveTheNineTexts()
		{
			using( LayeredPngReader reader = OpenSample() )
			{
				Assert.Equal( s_arText, new[]{ reader.GetAuthor(), reader.GetTitle(), reader.GetDescription(), reader.GetCopyright(), reader.GetSoftwareName(),
											   reader.GetDisclaimer(), reader.GetWarning(), reader.GetSource(), reader.GetComment() } );
			}
		}

		[Fact]
		public void GetMainImage_DrawsThePictureAtXY()
		{
			using( LayeredPngReader reader = OpenSample() )
			using( Bitmap bmpTarget = new Bitmap( 10, 10, PixelFormat.Format32bppArgb ) )
			{
				using( Graphics g = Graphics.FromImage( bmpTarget ) )
				{
					g.Clear( Color.White );
					// The HDC is released before the bitmap is read, since GDI+ cannot use a
					// Graphics while its HDC is out.
					IntPtr	hDC	= g.GetHdc();
					Assert.True( reader.GetMainImage( hDC, 2, 1 ) );
					g.ReleaseHdc( hDC );
				}

				// Drawn at (2,1), the 4x3 picture covers x 2 to 5 and y 1 to 3: its red (0,0)
				// lands at (2,1), its lime (3,2) at (5,3), and (1,1) and (6,1) lie just outside,
				// still white.
				Assert.Equal( Color.Red.ToArgb(), bmpTarget.GetPixel( 2, 1 ).ToArgb() );
				Assert.Equal( Color.Lime.ToArgb(), bmpTarget.GetPixel( 5, 3 ).ToArgb() );
				Assert.Equal( Color.White.ToArgb(), bmpTarget.GetPixel( 1, 1 ).ToArgb() );
				Assert.Equal( Color.White.ToArgb(), bmpTarget.GetPixel( 6, 1 ).ToArgb() );
			}
		}

		[Fact]
		public void SetPngFromMem_ReadsTheSame_AndEndLeavesNothing()
		{
			using( LayeredPngReader reader = new LayeredPngReader() )
			{
				// Reads the same saved bytes from memory instead of a file.
				Assert.True( reader.SetPngFromMem( File.ReadAllBytes( SaveSample() ) ) );
				Assert.Equal( 4, reader.GetNumOfUnknown() );
				Assert.Equal( "fiGd", reader.GetUnknownType( 2 ) );
				Assert.Equal( s_arText[0], reader.GetAuthor() );

				reader.EndReadPngFromMem();
				Assert.Equal( 0, reader.GetNumOfUnknown() );
				Assert.Equal( string.Empty, reader.GetAuthor() );
				Assert.False( reader.GetMainImage( IntPtr.Zero, 0, 0 ) );
			}
		}

		[Fact]
		public void StockedChunks_ListedByTheSaver_ReadBackThroughSetUnknownChunk()
		{
			using( LayeredPngSaver saver = new LayeredPngSaver() )
			using( LayeredPngReader reader = new LayeredPngReader() )
			{
				StockLayers( saver );
				// The saver lists its stocked chunks before any save; handing each one to
				// SetUnknownChunk with its kind lets the reader decode the layers with no PNG file
				// at all.
				Assert.Equal( 3, saver.GetUnknownChunkDataNum() );
				for( int i = 0; i < 3; i++ )
				{
					byte[]	arData	= saver.GetUnknownChunkData( i );
					Assert.Equal( saver.GetUnknownChunkDataSize( i ), arData.Length );
					// Chunks 0 and 1 are the bitmap layers and 2 the figure layer, as stocked.
					Assert.True( reader.SetUnknownChunk( i < 2 ? UnknownChunkType.AlphaDIB : UnknownChunkType.FigureData, arData ) );
				}

				LayerHeader	hdr	= null;
				Assert.Equal( Color.Yellow.ToArgb(), reader.GetAlphaDIB( 1, ref hdr ).GetPixel( 0, 0 ).ToArgb() );
				Assert.Equal( "Paper", hdr.LayerName );
				Assert.Equal( "hello", reader.GetFigureObject( 2, ref hdr )[1].Text );

				reader.ReleaseUnknownChunk();
				Assert.Equal( 0, reader.GetNumOfUnknown() );
			}
		}

		[Fact]
		public void PngToBitmap_Decodes_AndTurnsUpsideDownWhenNotTopDown()
		{
			byte[]	arPng;
			using( Bitmap bmp = RedOverBlue() )
			using( MemoryStream ms = new MemoryStream() )
			{
				// A plain PNG from GDI+, with no layer chunks.
				bmp.Save( ms, ImageFormat.Png );
				arPng	= ms.ToArray();
			}

			using( Bitmap bmp = PngUtil.PngToBitmap( arPng ) )
			{
				// The 24-bit source comes back as 32-bit ARGB.
				Assert.Equal( PixelFormat.Format32bppArgb, bmp.PixelFormat );
				Assert.Equal( Color.Red.ToArgb(), bmp.GetPixel( 0, 0 ).ToArgb() );
			}
			using( Bitmap bmp = PngUtil.PngToBitmap( arPng, false ) )
			{
				Assert.Equal( Color.Blue.ToArgb(), bmp.GetPixel( 0, 0 ).ToArgb() );
			}
		}

		[Fact]
		public void UnzipBitmap_ReadsUnpaddedRows()
		{
			// 2x2, B G R, rows without padding: red, green / blue, white.
			byte[]	ar24	= { 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255, 255 };
			// Each row is 6 bytes here, not the 8 a 4-byte-aligned DIB row would take; the fourth
			// argument false means 3 bytes per pixel.
			using( Bitmap bmp = PngUtil.UnzipBitmap( ar24, 2, 2, false ) )
			{
				Assert.Equal( PixelFormat.Format24bppRgb, bmp.PixelFormat );
				// (1,0) is bytes 3 to 5, B 0 G 255 R 0, which is lime; row 1 starts at byte 6 with
				// blue.
				Assert.Equal( Color.Lime.ToArgb(), bmp.GetPixel( 1, 0 ).ToArgb() );
				Assert.Equal( Color.Blue.ToArgb(), bmp.GetPixel( 0, 1 ).ToArgb() );
			}
			// The fifth argument false reverses the rows, so row 1's blue comes first.
			using( Bitmap bmp = PngUtil.UnzipBitmap( ar24, 2, 2, false, false ) )
			{
				Assert.Equal( Color.Blue.ToArgb(), bmp.GetPixel( 0, 0 ).ToArgb() );
			}

			// 1x2, B G R A: opaque red over transparent.
			using( Bitmap bmp = PngUtil.UnzipBitmap( new byte[]{ 0, 0, 255, 255, 0, 0, 0, 0 }, 1, 2, true ) )
			{
				Assert.Equal( PixelFormat.Format32bppArgb, bmp.PixelFormat );
				Assert.Equal( Color.Red.ToArgb(), bmp.GetPixel( 0, 0 ).ToArgb() );
				Assert.Equal( 0, bmp.GetPixel( 0, 1 ).A );
			}
		}

		/// <summary>
		/// Probe subclasses read the protected native pointers, which lets a test see what Dispose
		/// left behind.
		/// </summary>
		private unsafe class ProbeReader : LayeredPngReader
		{
			public bool IsFreed { get{ return m_pReader == null; } }
		}

		private unsafe class ProbeSaver : LayeredPngSaver
		{
			/// <summary>
			/// The saver also holds a native author string, set by SetAuthor before the Dispose
			/// test.
			/// </summary>
			public bool IsFreed { get{ return m_pSaver == null && m_pAuthor == null; } }
		}

		[Fact]
		public void Dispose_FreesTheNativeObjects()
		{
			ProbeReader	reader	= new ProbeReader();
			Assert.True( reader.SetPngFromMem( File.ReadAllBytes( SaveSample() ) ) );
			reader.Dispose();
			Assert.True( reader.IsFreed );
			// A second Dispose on the freed reader must run without throwing.
			reader.Dispose();

			ProbeSaver	saver	= new ProbeSaver();
			saver.SetAuthor( "Ann" );
			Assert.True( saver.StockRawData( new byte[]{ 1 }, "raWd" ) );
			saver.Dispose();
			Assert.True( saver.IsFreed );
		}

		[Fact]
		public void HarmlessMistakes_GiveFalseOrNull()
		{
			string	strNotPng	= Path.GetTempFileName();
			// A temp file of plain text, which OpenFile must reject.
			File.WriteAllText( strNotPng, "not a picture" );

			using( LayeredPngReader reader = OpenSample() )
			using( LayeredPngSaver saver = new LayeredPngSaver() )
			using( Bitmap bmp = Layer32() )
			{
				LayerHeader	hdr	= null;
				// Index 3 is the raw chunk, not a bitmap layer, so no bitmap comes back.
				Assert.Null( reader.GetAlphaDIB( 3, ref hdr ) );

				Assert.False( reader.OpenFile( null ) );
				Assert.False( reader.OpenFile( strNotPng ) );
				Assert.False( reader.SetPngFromMem( new byte[0] ) );

				Assert.False( saver.StockAlphaDIB( null, bmp ) );
				Assert.False( saver.StockRawData( new byte[0], "raWd" ) );
				Assert.False( saver.StockRawData( new byte[]{ 1 }, "toolong" ) );
				Assert.False( saver.SavePNG( strNotPng, IntPtr.Zero ) );
				// None of the refused stock calls added a chunk.
				Assert.Equal( 0, saver.GetUnknownChunkDataNum() );
			}
		}
	}
}
