using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using AcadHost;
using Autodesk.AutoCAD.DatabaseServices;
using LanretiaServer;
using Newtonsoft.Json.Linq;
using RaldaRix.Services;
using Xunit;

namespace RaldaRix.Tests
{
    /// <summary>Double-line wall plans and center-line grids, run in the host against the service stand-in.</summary>
    public class WallsTests
    {
        // A 10 m x 8 m room with an interior wall at x = 6 m (L corners, T junctions) and a free wall, as centre lines in millimetres.
        private const string Plan = @"{""units"":""Millimeters"",""entities"":[
            {""type"":""polyline"",""layer"":""WALLS"",""closed"":true,""vertices"":[[0,0],[10000,0],[10000,8000],[0,8000]]},
            {""type"":""line"",""layer"":""WALLS"",""start"":[6000,0],""end"":[6000,8000]},
            {""type"":""line"",""layer"":""WALLS"",""start"":[20000,0],""end"":[30000,0]}]}";

        // The faces at ± 115 mm (0.23 m walls): the outline split at the T junctions, both rooms, the free wall's sides.
        private const string Faces =
            "-115,-115,6000,-115 6000,-115,10115,-115 10115,-115,10115,8115 10115,8115,6000,8115 6000,8115,-115,8115 -115,8115,-115,-115 " +
            "115,115,5885,115 5885,115,5885,7885 5885,7885,115,7885 115,7885,115,115 " +
            "6115,115,9885,115 9885,115,9885,7885 9885,7885,6115,7885 6115,7885,6115,115 " +
            "20000,115,30000,115 20000,-115,30000,-115";

        // A 3 x 2 array of columns (circles and closed squares); the middle top one sits 0.02 off its axis.
        private const string Columns = @"{""units"":""Meters"",""entities"":[
            {""type"":""circle"",""layer"":""COLUMNS"",""center"":[0,0],""radius"":0.25},
            {""type"":""polyline"",""layer"":""COLUMNS"",""closed"":true,""vertices"":[[5.75,-0.25],[6.25,-0.25],[6.25,0.25],[5.75,0.25]]},
            {""type"":""circle"",""layer"":""COLUMNS"",""center"":[12,0],""radius"":0.25},
            {""type"":""polyline"",""layer"":""COLUMNS"",""closed"":true,""vertices"":[[-0.25,4.75],[0.25,4.75],[0.25,5.25],[-0.25,5.25]]},
            {""type"":""circle"",""layer"":""COLUMNS"",""center"":[6.02,5],""radius"":0.25},
            {""type"":""polyline"",""layer"":""COLUMNS"",""closed"":true,""vertices"":[[11.75,4.75],[12.25,4.75],[12.25,5.25],[11.75,5.25]]}]}";

        private static bool SignedIn => TestService.SignInWithCredits("walls@lanretia.test");

        public WallsTests() => TestService.Start();

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DoubleLineCommandDrawsJoinedFacesThroughTheService(bool job)
        {
            TestService.Post("/__test/double-line-jobs", job ? "{\"entities\":0}" : "{}");
            try
            {
                var (output, db) = Run(Plan, "ALL", "LANRETIA_CREATEDOUBLELINEPLAN", "Double-line plan created via API");
                Assert.Equal(job, output.Contains("Processing large drawing on server"));
                AssertFaces(db, output);
            }
            finally { TestService.Post("/__test/double-line-jobs", "{}"); }
        }

        [Fact]
        public void LocalSolverGivesTheSameFaces()
        {
            var (nothing, _) = Run(Plan, null, "LANRETIA_CREATEDOUBLELINEPLAN", "No supported line/polyline geometry found");
            Assert.Contains("no selected entities found", nothing);

            PreferencesService.SetKv("force_local_solver", "true");
            try
            {
                var (output, db) = Run(Plan, "ALL", "LANRETIA_CREATEDOUBLELINEPLAN", "created with local");
                AssertFaces(db, output);
                // A wall jutting into a room from its bottom wall is an interior wall.
                var (jut, _) = Run(@"{""units"":""Millimeters"",""entities"":[
                    {""type"":""polyline"",""layer"":""WALLS"",""closed"":true,""vertices"":[[0,0],[4000,0],[4000,3000],[0,3000]]},
                    {""type"":""line"",""layer"":""WALLS"",""start"":[2000,0],""end"":[2000,1500]}]}", "ALL", "LANRETIA_CREATEDOUBLELINEPLAN", "created with local");
                Assert.Contains("exteriorEdges=5, interiorEdges=1", jut);
            }
            finally { PreferencesService.SetKv("force_local_solver", "false"); }
        }

        [Fact]
        public void VersionGateRefusesAServiceOlderThan08()
        {
            // A second stand-in (the session's token is good there too) whose version route, mapped first, answers 0.7.0.
            var port = TestService.FreePort();
            var url = "http://127.0.0.1:" + port;
            var old = new Server(port, "1.0.0", TestService.Outbox);
            old.Map("GET", "/api/v1/version", (req, res) => res.Json(200, new JObject { ["version"] = "0.7.0" }));
            old.RegisterAreas();
            new Thread(old.Run) { IsBackground = true }.Start();
            for (int i = 0; i < 100; i++)
            {
                try { using (var c = new HttpClient()) { c.GetStringAsync(url + "/health").Wait(); break; } }
                catch { Thread.Sleep(50); }
            }
            var (output, db) = Run(Plan, "ALL", "LANRETIA_CREATEDOUBLELINEPLAN", "older than required", url);
            Assert.Contains("API version 0.7.0 is older than required 0.8.0", output);
            Assert.Empty(On(db, "AI_WALLS_DOUBLE"));
        }

        [Fact]
        public void CenterLineCommandDrawsAxesBubblesAndDimensions()
        {
            PreferencesService.SetKv("center_line_use_selected_geometry", "false");
            PreferencesService.SetKv("center_line_column_layer", "NO_SUCH_LAYER");
            try
            {
                var (missing, _) = Run(Columns, null, "LANRETIA_CREATECENTERLINEPLAN", "does not exist");
                Assert.Contains("Layer 'NO_SUCH_LAYER' does not exist", missing);
            }
            finally
            {
                PreferencesService.SetKv("center_line_use_selected_geometry", "true");
                PreferencesService.SetKv("center_line_column_layer", "COLUMNS");
            }

            var (output, db) = Run(Columns, "L=COLUMNS", "LANRETIA_CREATECENTERLINEPLAN", "Center line plan:");
            Assert.Contains("6 column candidates -> 2 rows x 3 columns", output);
            var grid = On(db, "AI_GRID").OfType<Line>().ToList();
            // Centres within the tolerance share an axis: 6.0 and 6.02 give one axis at their mean.
            var xs = grid.Where(l => l.StartPoint.X == l.EndPoint.X).Select(l => l.StartPoint.X).OrderBy(x => x).ToList();
            var ys = grid.Where(l => l.StartPoint.Y == l.EndPoint.Y).Select(l => l.StartPoint.Y).OrderBy(y => y).ToList();
            Assert.Equal(new[] { 0, 6.01, 12 }, xs.Select(x => Math.Round(x, 3)));
            Assert.Equal(new[] { 0.0, 5 }, ys.Select(y => Math.Round(y, 3)));
            // The bubble layer defaults to the grid layer.
            Assert.Equal(5, On(db, "AI_GRID").OfType<Circle>().Count());
            Assert.Equal(new[] { "1", "2", "3", "A", "B" }, On(db, "AI_GRID").OfType<DBText>().Select(t => t.TextString).OrderBy(s => s));
            var measured = On(db, "AI_DIM").OfType<Dimension>().Select(d => Math.Round(d.Measurement, 3)).ToList();
            Assert.Contains(6.01, measured);
            Assert.Contains(5.99, measured);
            Assert.Contains(5.0, measured);
        }

        [Fact]
        public void CenterLineRefreshesTheSessionAndRetriesOnceAfterAnAuthFailure()
        {
            TestService.Post("/__test/fail", "{\"path\":\"/api/v1/center-line-plan\",\"status\":401,\"code\":\"AUTH_EXPIRED\",\"message\":\"Token expired\"}");
            var (output, db) = Run(Columns, "L=COLUMNS", "LANRETIA_CREATECENTERLINEPLAN", "Center line plan:");
            Assert.Contains("Session refreshed. Retrying Center Line Plan...", output);
            Assert.Equal(5, On(db, "AI_GRID").OfType<Line>().Count());
        }

        // ── harness ─────────────────────────────────────────────────────────

        /// <summary>Opens the drawing in a new host, pre-selects, types the command and pumps until the output shows done.</summary>
        private static (string, Database) Run(string drawing, string select, string command, string done, string service = null)
        {
            Assert.True(SignedIn);
            Environment.SetEnvironmentVariable("LANRETIA_API_BASE", service ?? TestService.BaseUrl);
            var output = new StringWriter();
            var host = HostTests.Start(drawing, output);
            var doc = host.Document;
            if (select != null) host.Select(select);
            host.Execute(command);
            for (int i = 0; i < 100 && !output.ToString().Contains(done); i++) host.Pump();
            Environment.SetEnvironmentVariable("LANRETIA_API_BASE", TestService.BaseUrl);
            return (output.ToString(), doc.Database);
        }

        private static List<Entity> On(Database db, string layer)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                return ms.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).Where(e => e.Layer == layer).ToList();
            }
        }

        /// <summary>The walls are exactly Faces, moved as a whole clear of the source centre lines.</summary>
        private static void AssertFaces(Database db, string output)
        {
            var lines = On(db, "AI_WALLS_DOUBLE").OfType<Line>().ToList();
            Assert.True(lines.Count > 0, output);
            double dx = lines.Min(l => Math.Min(l.StartPoint.X, l.EndPoint.X)) + 115, dy = lines.Min(l => Math.Min(l.StartPoint.Y, l.EndPoint.Y)) + 115;
            Assert.True(dx > 30000 || dx < -30115 || dy > 8000 || dy < -8115, $"not clear of the source: shift {dx}, {dy}");
            string Key(double x1, double y1, double x2, double y2) =>
                string.Join(" ", new[] { $"{Math.Round(x1)},{Math.Round(y1)}", $"{Math.Round(x2)},{Math.Round(y2)}" }.OrderBy(s => s));
            var expected = Faces.Split(' ').Select(f => f.Split(',').Select(double.Parse).ToArray()).Select(v => Key(v[0], v[1], v[2], v[3]));
            var actual = lines.Select(l => Key(l.StartPoint.X - dx, l.StartPoint.Y - dy, l.EndPoint.X - dx, l.EndPoint.Y - dy));
            Assert.Equal(expected.OrderBy(s => s), actual.OrderBy(s => s));
        }
    }
}
