/*
 * Paints a 64x64 ARGB bitmap, erases a round spot at its centre, and stores it as a layered PNG
 * together with one serialized figure and two text fields, using the same bitmap as the plain main
 * picture. It then reopens the file, lists its extra chunks and prints the read-back layer header,
 * the alpha inside and outside the spot, the figure's shape type and the texts.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using PritaVel;
using SysaRia.PEraser;

namespace Example
{
    /// <summary>
    /// Erases a spot on a layer with the eraser, saves the layer as a layered PNG and reads the
    /// file back.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exit code 2 signals a wrong argument count, 1 a failed save or open, and 0 success.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Example.exe OUTPUT.png");
                return 2;
            }

            using (Bitmap bmpLayer = new Bitmap(64, 64, PixelFormat.Format32bppArgb))
            using (PEraser eraser = new PEraser())
            using (LayeredPngSaver saver = new LayeredPngSaver())
            using (MemoryStream msFigure = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmpLayer))
                    g.Clear(Color.SteelBlue);
                eraser.Initialize();
                eraser.LayerPointTo(bmpLayer, 32, 32, 10);

                new BinaryFormatter().Serialize(msFigure, new[] { new SerializeFigureObj { DrawShapeType = 2, EndPoint = new Point(40, 40) } });

                // Reading looks layers up by stock order, not by the header's layer number:
                // GetAlphaDIB(0) finds this first chunk and GetFigureObject(1) the second.
                saver.StockAlphaDIB(new LayerHeader(0, true, false, false, LayerType.AlphaDIB, "Background"), bmpLayer);
                saver.StockFigureData(new LayerHeader(1, true, false, false, LayerType.FigureData, "Shapes"), msFigure.ToArray());
                saver.SetAuthor("Example");
                saver.SetTitle("Erased spot");
                if (!saver.SavePNG(args[0], bmpLayer.GetHbitmap()))
                {
                    Console.Error.WriteLine("cannot save " + args[0]);
                    return 1;
                }
            }

            using (LayeredPngReader reader = new LayeredPngReader())
            {
                if (!reader.OpenFile(args[0]))
                {
                    Console.Error.WriteLine("cannot open " + args[0]);
                    return 1;
                }

                Console.WriteLine("unknown chunks: {0}", reader.GetNumOfUnknown());
                // Each entry prints the chunk kind and its four-letter type, here an AlphaDIB alDb
                // chunk and then a FigureData fiGd chunk.
                for (int i = 0; i < reader.GetNumOfUnknown(); i++)
                    Console.WriteLine("  {0}: {1} {2}", i, reader.GetChunkType(i), reader.GetUnknownType(i));

                LayerHeader header = null;
                using (Bitmap bmpLayer = reader.GetAlphaDIB(0, ref header))
                {
                    Console.WriteLine("layer {0} \"{1}\": visible {2}, locked {3}", header.LayerNo, header.LayerName, header.IsVisible, header.IsLocked);
                    // (5,5) lies about 38 pixels from (32,32), far outside radius 10, so it keeps
                    // the fill's alpha of 255 while the centre reads 0.
                    Console.WriteLine("alpha at the spot's centre: {0}, away from it: {1}", bmpLayer.GetPixel(32, 32).A, bmpLayer.GetPixel(5, 5).A);
                }
                Console.WriteLine("figure shape type: {0}", reader.GetFigureObject(1, ref header)[0].DrawShapeType);
                Console.WriteLine("author: {0}, title: {1}", reader.GetAuthor(), reader.GetTitle());
            }
            return 0;
        }
    }
}
