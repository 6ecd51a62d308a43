using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using RaldaRix.Models;
using RaldaRix.Services;
using Xunit;

namespace RaldaRix.Tests
{
    public class SectionTests
    {
        private const string Mixed = @"{ ""units"": ""Millimeters"", ""layers"": [ { ""name"": ""WALLS"" }, { ""name"": ""TEXT"", ""color"": 3 } ],
  ""blocks"": [ { ""name"": ""DOOR"", ""entities"": [ { ""type"": ""line"", ""layer"": ""0"", ""start"": [0,0], ""end"": [900,0] } ] } ],
  ""entities"": [
  { ""type"": ""line"", ""layer"": ""WALLS"", ""start"": [0,0], ""end"": [4000,0] },
  { ""type"": ""line"", ""layer"": ""WALLS"", ""start"": [4000,0], ""end"": [4000,3000] },
  { ""type"": ""polyline"", ""layer"": ""WALLS"", ""vertices"": [[0,3000],[2000,3000],[4000,3000]], ""bulges"": [0.5,0,0] },
  { ""type"": ""circle"", ""layer"": ""COLS"", ""center"": [500,500], ""radius"": 150 },
  { ""type"": ""arc"", ""layer"": ""DOORS"", ""center"": [1000,0], ""radius"": 900, ""startAngle"": 0, ""endAngle"": 90 },
  { ""type"": ""hatch"", ""layer"": ""HATCH"", ""pattern"": ""ANSI31"", ""loops"": [ [[100,100],[600,100],[600,600],[100,600]] ] },
  { ""type"": ""text"", ""layer"": ""TEXT"", ""position"": [2000,1500], ""height"": 250, ""text"": ""Living"" },
  { ""type"": ""mtext"", ""layer"": ""TEXT"", ""location"": [2000,1000], ""height"": 200, ""text"": ""{\\H2.5x;Hall}\\PNorth"" },
  { ""type"": ""insert"", ""layer"": ""DOORS"", ""block"": ""DOOR"", ""position"": [1000,0], ""rotation"": 90 },
  { ""type"": ""point"", ""layer"": ""0"", ""position"": [1,1] } ] }";

        [Fact]
        public void SnapshotOfAMixedSelectionMatchesTheDrawing()
        {
            var host = HostTests.Start(Mixed, new StringWriter());
            host.Select("ALL");
            var snap = SelectionReader.ReadCurrentOrPrompt(host.Document.Editor, 0.5, 3, 0);
            var summary = SelectionSummary.FromSnapshot(snap);

            Assert.True(summary.Success);
            // Ten entities in the drawing, and the point is the one skipped.
            Assert.Equal(9, summary.TotalEntities);
            Assert.Equal(1, summary.SkippedCount);
            // Sorted. Layer 0 is absent: the skipped point is the only entity there, and block
            // contents are not counted.
            Assert.Equal(new[] { "COLS", "DOORS", "HATCH", "TEXT", "WALLS" }, summary.Layers);
            Assert.Equal(summary.Layers, snap.Layers.Select(l => l.Name));
            Assert.Equal(3, snap.Layers.Single(l => l.Name == "TEXT").Color.Aci);
            Assert.Equal(new[] { "DOOR" }, snap.BlockDefs);
            // The insert reads as "blockref", and text and mtext both read as "text".
            Assert.Equal(new[] { "arc", "blockref", "circle", "hatch", "line", "line", "polyline", "text", "text" }, snap.Entities.Select(e => e.Type).OrderBy(t => t));

            var pl = snap.Entities.OfType<DwgPolyline>().Single();
            Assert.Equal(new[] { 0.5, 0, 0 }, pl.Bulges);
            // Vertices carry a Z of 0.
            Assert.Equal(new[] { 2000.0, 3000, 0 }, pl.Vertices[1]);
            var hatch = snap.Entities.OfType<DwgHatch>().Single();
            Assert.Equal(new[] { 600.0, 600 }, Assert.Single(hatch.OuterLoops)[2]);
            Assert.Equal(new[] { 100.0, 100, 600, 600 }, hatch.Bbox);
            // MText formatting codes are stripped, and \P becomes a newline.
            Assert.Equal("Hall\nNorth", snap.Entities.OfType<DwgText>().Single(t => t.IsMText).Content);
            var door = snap.Entities.OfType<DwgBlockRef>().Single();
            Assert.Equal(90, door.RotDeg, 6);
            // Transform[3] is the X translation, matching the insert at x = 1000.
            Assert.Equal(1000, door.Transform[3], 6);
            var arc = snap.Entities.OfType<DwgArc>().Single();
            Assert.Equal(90, arc.EndDeg, 6);
            Assert.Equal(150, snap.Entities.OfType<DwgCircle>().Single().Radius);

            // A hatch larger than the area limit (0.25 m² here) is skipped too.
            host.Select("ALL");
            // The hatch covers 500 × 500 mm = 0.25 m², above the 0.1 passed last, so it is skipped
            // along with the point.
            Assert.Equal(2, SelectionReader.ReadCurrentOrPrompt(host.Document.Editor, 0.5, 3, 0.1).Meta.SkippedCount);

            // An old-style 2D polyline keeps its vertices and bulges.
            host = HostTests.Start(@"{ ""entities"": [ { ""type"": ""polyline2d"", ""layer"": ""WALLS"", ""vertices"": [[0,0],[4000,0],[4000,3000]], ""bulges"": [0,0.5,0] } ] }", new StringWriter());
            host.Select("ALL");
            // A polyline2d is read as the same DwgPolyline type as a lightweight polyline.
            var pl2d = Assert.IsType<DwgPolyline>(Assert.Single(SelectionReader.ReadCurrentOrPrompt(host.Document.Editor, 0.5, 3, 0).Entities));
            Assert.Equal(new[] { 4000.0, 3000, 0 }, pl2d.Vertices[2]);
            Assert.Equal(new[] { 0, 0.5, 0 }, pl2d.Bulges);
        }

        [Fact]
        public void NothingSelectedGivesAnEmptySnapshot()
        {
            // The bare newline answers the selection prompt with nothing.
            var host = HostTests.Start(Mixed, new StringWriter(), "\n");
            var summary = SelectionSummary.FromSnapshot(SelectionReader.ReadCurrentOrPrompt(host.Document.Editor, 0.5, 3, 0));
            Assert.True(summary.Success);
            Assert.Equal(0, summary.TotalEntities);
        }

        [Fact]
        public void SectionOfATwoRoomPlanIsDrawnBesideIt()
        {
            // Walls 200 thick: the outer face 7400 x 3400 and the two rooms' inner faces.
            const string plan = @"{ ""units"": ""Millimeters"", ""entities"": [
  { ""type"": ""polyline"", ""layer"": ""A-WALL"", ""closed"": true, ""vertices"": [[0,0],[7400,0],[7400,3400],[0,3400]] },
  { ""type"": ""polyline"", ""layer"": ""A-WALL"", ""closed"": true, ""vertices"": [[200,200],[3600,200],[3600,3200],[200,3200]] },
  { ""type"": ""polyline"", ""layer"": ""A-WALL"", ""closed"": true, ""vertices"": [[3800,200],[7200,200],[7200,3200],[3800,3200]] },
  { ""type"": ""text"", ""layer"": ""NOTES"", ""position"": [1000,1000], ""height"": 250, ""text"": ""Room"" } ] }";
            // The two points give a cut along y = 1700 from x = -500 to 7900, crossing every wall
            // of the plan.
            var host = HostTests.Start(plan, new StringWriter(), "-500,1700\n7900,1700\n");
            var said = new List<string>();
            // 3.0 and 0.2 appear below as 3000 mm wall bands and 200 mm bands above and below
            // them.
            var result = SectionGenerator.Generate(host.Document.Editor, host.Document.Database, said.Add, 3.0, 0.2);

            Assert.True(result.Success, result.ErrorMessage);
            // Beside the plan: x0 = 7400 + 3000; the cut runs from x = -500, so a face at x lies at x0 + x + 500.
            var bands = VectorTests.ModelSpace(host.Document.Database).Where(e => e.Layer == SectionGenerator.SectionLayer)
                .Cast<Polyline>().Select(p => p.GeometricExtents)
                .Select(x => new[] { x.MinPoint.X, x.MaxPoint.X, x.MinPoint.Y, x.MaxPoint.Y }).OrderBy(b => b[2]).ThenBy(b => b[0]).ToList();
            // Cut faces at x 0..200, 3600..3800 and 7200..7400 shift by 10900 to 10900..11100,
            // 14500..14700 and 18100..18300.
            Assert.Equal(new[]
            {
                new double[] { 10900, 18300, -200, 0 },
                new double[] { 10900, 11100, 0, 3000 },
                new double[] { 14500, 14700, 0, 3000 },
                new double[] { 18100, 18300, 0, 3000 },
                new double[] { 10900, 18300, 3000, 3200 },
            }, bands);
            Assert.Contains(said, m => m.Contains("3 wall cut(s)"));
        }
    }
}
