using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using RaldaRix.Services;
using Xunit;

namespace RaldaRix.Tests
{
    public class VectorTests
    {
        internal static List<Entity> ModelSpace(Database db) =>
            ((BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(db).GetObject(OpenMode.ForRead)).Cast<ObjectId>().Select(id => (Entity)id.GetObject(OpenMode.ForRead)).ToList();

        /// <summary>
        /// Line entity on layer "SK" unless a layer is given.
        /// </summary>
        private static VectorEntity L(double x1, double y1, double x2, double y2, string layer = "SK") =>
            new VectorEntity { Kind = EntityKind.Line, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Layer = layer };

        [Fact]
        public void RendererChainsLinesThenPlacesThemByTheCalibrationOnTheirLayers()
        {
            var host = HostTests.Start(null, new StringWriter());
            // A square whose corners miss by 0.4 (the metadata's join tolerance is 0.5), a loose
            // line with no layer, image points A (10,10) and B (20,10) 20 units apart, turned 90°.
            var result = new VectorResult
            {
                Entities = new[] { L(10, 10, 20, 10), L(20, 10.4, 20, 20), L(20, 20, 10, 20), L(10, 20, 10, 10.4), L(30, 10, 40, 10, " ") },
                Calibration = new CalibrationInfo { ImgAx = 10, ImgAy = 10, ImgBx = 20, ImgBy = 10, TargetDistance = 20, RotationDeg = 90 },
                InferenceMetaJson = "{\"join_tolerance\":0.5}",
            };
            // Two entities: the four square sides chained into one polyline, plus the loose line.
            Assert.Equal(2, VectorRenderer.RenderToCurrentDb(result, new RenderOptions { DefaultLayer = "DEF" }));

            var ents = ModelSpace(host.Document.Database);
            // The image A-B gap is 10 and the target distance is 20, so the scale is 2. By these
            // extents A lands at the origin, and the square turned 90° spans x -20..0, y 0..20.
            var pl = Assert.IsType<Polyline>(ents.Single(e => e.Layer == "SK"));
            Assert.True(pl.Closed);
            Assert.Equal(4, pl.NumberOfVertices);
            var x = pl.GeometricExtents;
            Assert.Equal(-20, x.MinPoint.X, 0);
            Assert.Equal(0, x.MaxPoint.X, 0);
            Assert.Equal(0, x.MinPoint.Y, 0);
            Assert.Equal(20, x.MaxPoint.Y, 0);
            // The blank layer " " counts as no layer and falls back to DefaultLayer.
            var line = Assert.IsType<Line>(ents.Single(e => e.Layer == "DEF"));
            // The loose line (20,0)-(30,0) from A, doubled and turned 90°, runs from (0,40) to
            // (0,60): length 20.
            Assert.Equal(20, line.Length, 6);
            Assert.Equal(0, line.StartPoint.X, 6);
            Assert.Equal(40, line.StartPoint.Y, 6);
        }

        [Fact]
        public void SketchGoesToTheServiceAndComesBackAsAClosedPolylineAndALine()
        {
            var host = HostTests.Start(null, new StringWriter());
            // The host's main-thread context runs continuations only while it pumps: await on the pool.
            T Await<T>(Func<System.Threading.Tasks.Task<T>> call) => System.Threading.Tasks.Task.Run(call).Result;
            // The sketch request needs a signed-in session with credits.
            Assert.True(TestService.SignInWithCredits("vector@test.example"));
            var png = Path.Combine(TestService.Root, "sketch.png");
            File.WriteAllBytes(png, Sketch());

            var result = Await(() => SketchVectorizer.RequestAsync(new AiClient(TestService.BaseUrl), png, 0.6, "SKETCH", 5, "lanretia_1_0"));
            Assert.Equal(5, result.RequestedStrayMarkThreshold);
            // The "SKETCH" layer given with the request wins over DefaultLayer "OTHER".
            VectorRenderer.RenderToCurrentDb(result, new RenderOptions { DefaultLayer = "OTHER" });

            // 254 dpi: 0.1 mm a pixel. The 2x2 speck is a stray mark (5 px threshold).
            var ents = ModelSpace(host.Document.Database);
            Assert.Equal(2, ents.Count);
            Assert.All(ents, e => Assert.Equal("SKETCH", e.Layer));
            var rect = Assert.IsType<Polyline>(ents.Single(e => e is Polyline));
            Assert.True(rect.Closed);
            Assert.Equal(4, rect.NumberOfVertices);
            var x = rect.GeometricExtents;
            // The 100 px side is 10 mm. The 3 px pen may shift each edge, hence ±0.3.
            Assert.InRange(x.MaxPoint.X - x.MinPoint.X, 9.7, 10.3);
            // The 60 px side is 6 mm.
            Assert.InRange(x.MaxPoint.Y - x.MinPoint.Y, 5.7, 6.3);
            // The diagonal is √(50² + 110²) ≈ 120.8 px, about 12.08 mm.
            Assert.InRange(Assert.IsType<Line>(ents.Single(e => e is Line)).Length, 11.6, 12.4);
            // The service kept the requested threshold.
            Assert.Equal(5, result.EffectiveStrayMarkThreshold);
        }

        /// <summary>A 200x150 PNG at 254 dpi: a 3 px rectangle outline 100x60, a separate diagonal 50x110, a 2x2 speck.</summary>
        private static byte[] Sketch()
        {
            byte[] png;
            using (var bmp = new Bitmap(200, 150))
            using (var ms = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bmp))
                using (var pen = new Pen(Color.Black, 3))
                {
                    g.Clear(Color.White);
                    g.DrawRectangle(pen, 20, 20, 100, 60);
                    g.DrawLine(pen, 140, 20, 190, 130);
                    g.FillRectangle(Brushes.Black, 60, 120, 2, 2);
                }
                bmp.Save(ms, ImageFormat.Png);
                png = ms.ToArray();
            }
            // System.Drawing writes no resolution here, so a pHYs chunk (10000 px/m) goes after IHDR.
            byte[] Be(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
            // The pHYs data is 9 bytes: x and y pixels per metre, then unit 1 (metre). 10000 px/m
            // is 254 dpi.
            var chunk = Encoding.ASCII.GetBytes("pHYs").Concat(Be(10000)).Concat(Be(10000)).Concat(new byte[] { 1 }).ToArray();
            // Standard CRC-32 as PNG uses, over the chunk type and data but not the length.
            uint crc = 0xFFFFFFFF;
            foreach (var b in chunk)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
            }
            // 33 = 8-byte signature + IHDR (4 length + 4 type + 13 data + 4 CRC), so pHYs goes
            // straight after IHDR.
            return png.Take(33).Concat(Be(9)).Concat(chunk).Concat(Be(~crc)).Concat(png.Skip(33)).ToArray();
        }
    }
}
