using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AcadHost;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;
using RaldaRix.Services;
using Xunit;

namespace RaldaRix.Tests
{
    /// <summary>Room names, area labels and room dimensions.</summary>
    public class RoomsTests
    {
        // Room A: a closed polyline 4 x 3. Room B: four lines 5 x 3, one corner left open by 0.03
        // (within DimensionPlacer.GAP_TOL). Both on wall layers, in meters.
        private const string TwoRooms = @"{ ""units"": ""Meters"",
          ""layers"": [ { ""name"": ""WALL-EXTERIOR"" }, { ""name"": ""WALL-INTERIOR"" } ],
          ""entities"": [
            { ""type"": ""polyline"", ""layer"": ""WALL-EXTERIOR"", ""vertices"": [[0,0],[4,0],[4,3],[0,3]], ""closed"": true },
            { ""type"": ""line"", ""layer"": ""WALL-INTERIOR"", ""start"": [6,0], ""end"": [11,0] },
            { ""type"": ""line"", ""layer"": ""WALL-INTERIOR"", ""start"": [11,0], ""end"": [11,3] },
            { ""type"": ""line"", ""layer"": ""WALL-INTERIOR"", ""start"": [11,3], ""end"": [6,3] },
            { ""type"": ""line"", ""layer"": ""WALL-INTERIOR"", ""start"": [6,3], ""end"": [6,0.03] } ] }";

        /// <summary>
        /// Three sides of a 4 x 3 rectangle, open along a whole side, so no closed room exists.
        /// </summary>
        private const string NoRoom = @"{ ""units"": ""Meters"", ""layers"": [ { ""name"": ""WALLS"" } ],
          ""entities"": [
            { ""type"": ""line"", ""layer"": ""WALLS"", ""start"": [0,0], ""end"": [4,0] },
            { ""type"": ""line"", ""layer"": ""WALLS"", ""start"": [4,0], ""end"": [4,3] },
            { ""type"": ""line"", ""layer"": ""WALLS"", ""start"": [4,3], ""end"": [0,3] } ] }";

        /// <summary>
        /// Bounds for the placement checks. Inside is strict, so a label sitting on a wall does not
        /// count.
        /// </summary>
        private static readonly Extents3d RoomA = new Extents3d(new Point3d(0, 0, 0), new Point3d(4, 3, 0));
        private static readonly Extents3d RoomB = new Extents3d(new Point3d(6, 0, 0), new Point3d(11, 3, 0));

        [Fact]
        public void RoomNamesCommandWritesOneLabelInsideEachRoom()
        {
            // "ALL" answers the selection prompt.
            var (host, output) = Open(TwoRooms, "ALL");
            Run(host, output, "LANRETIA_ADDROOMNAMES", "room name label(s)");

            var texts = Texts(host);
            // The command output is the failure message, to show why the count differs.
            Assert.True(texts.Count == 2, output.ToString());
            Assert.All(texts, t => Assert.Equal("AI_TEXT", t.Layer));
            Assert.Single(texts, t => Inside(RoomA, t.AlignmentPoint));
            Assert.Single(texts, t => Inside(RoomB, t.AlignmentPoint));
        }

        [Fact]
        public void AreaCommandWritesEachRoomsAreaInTheChosenUnits()
        {
            var (host, output) = Open(TwoRooms, "ALL");
            FeatureRunPreferences.SaveAreaSettings(2.5, "sq.ft");
            Run(host, output, "LANRETIA_ADDAREA", "area label(s)");

            // 12 m² and 15 m² in square feet.
            var texts = Texts(host);
            Assert.True(texts.Count == 2, output.ToString());
            Assert.All(texts, t => Assert.Equal("AI_AREA", t.Layer));
            // Room A is 4 x 3 = 12 m², and 12 × 10.7639 ≈ 129.17. Room B is 5 x 3 = 15 m², and 15
            // × 10.7639 ≈ 161.46.
            Assert.Equal("129.17 sq.ft", Assert.Single(texts, t => Inside(RoomA, t.AlignmentPoint)).TextString);
            Assert.Equal("161.46 sq.ft", Assert.Single(texts, t => Inside(RoomB, t.AlignmentPoint)).TextString);
        }

        [Fact]
        public void UnpaidUserGetsTheOutOfCreditsMessageUntilCreditsAreSet()
        {
            // A new user is unpaid. With no summary loaded the service refuses the task; with the
            // unpaid summary loaded the plug-in refuses it before asking.
            TestService.Start();
            Assert.True(Task.Run(() => AuthenticationService.AuthenticateAsync("unpaid@example.test", "secret")).Result.Success);
            // Empties the credits cache so the first run has no summary loaded.
            CreditsService.Clear();
            var output = new StringWriter();
            // One "ALL" for each of the three command runs that prompt for a selection.
            var host = HostTests.Start(TwoRooms, output, "ALL\nALL");
            Run(host, output, "LANRETIA_ADDAREA", "Not enough credits");
            Task.Run(CreditsService.RefreshAsync).Wait();
            Run(host, output, "LANRETIA_ADDAREA", "Trial credits are low");
            // Neither refused run wrote a label.
            Assert.Empty(Texts(host));

            TestService.Post("/__test/credits", "{\"email\":\"unpaid@example.test\",\"remaining_credits\":600}");
            // Refreshed again, since the cached unpaid summary would otherwise keep refusing.
            Task.Run(CreditsService.RefreshAsync).Wait();
            Run(host, output, "LANRETIA_ADDAREA", "Added 2 area label(s)");
            Assert.Equal(2, Texts(host).Count);
        }

        [Fact]
        public void RoomDimensionsCommandMeasuresEachRoomOnTheDimensionLayer()
        {
            // Measured in the plug-in: no sign-in needed.
            var (host, output) = Open(TwoRooms, signIn: false);
            Run(host, output, "LANRETIA_ADDROOMDIMENSIONS", "Added dimensions for");

            var dims = Dimensions(host);
            Assert.All(dims, d => Assert.Equal(Layers.DimLayer, d.Layer));
            // Width and depth of each room: A is 4 x 3, B is 5 x 3, sorted ascending.
            Assert.Equal(new[] { 3.0, 3.0, 4.0, 5.0 }, Lengths(dims));
        }

        [Fact]
        public void PreselectedRoomIsTheOnlyOneLabelledOrDimensioned()
        {
            // No input: a command that did not get the pick-first set would find nothing to pick.
            var (host, output) = Open(TwoRooms);
            // Only Room A's closed polyline is on WALL-EXTERIOR, so only Room A is preselected.
            host.Execute("SELECT L=WALL-EXTERIOR");
            Run(host, output, "LANRETIA_ADDROOMNAMES", "room name label(s)");
            host.Execute("SELECT L=WALL-EXTERIOR");
            Run(host, output, "LANRETIA_ADDROOMDIMENSIONS", "Added dimensions for");

            Assert.True(Inside(RoomA, Assert.Single(Texts(host)).AlignmentPoint), output.ToString());
            // Only Room A's 3 and 4 are measured.
            Assert.Equal(new[] { 3.0, 4.0 }, Lengths(Dimensions(host)));
        }

        [Fact]
        public void DrawingWithoutAClosedRoomGivesTheCommandsMessagesAndNoText()
        {
            var (host, output) = Open(NoRoom, "ALL");
            Run(host, output, "LANRETIA_ADDROOMNAMES", "Room naming returned 0 labels");
            Run(host, output, "LANRETIA_ADDROOMDIMENSIONS", "No rooms detected");

            Assert.Contains("Room naming returned 0 labels", output.ToString());
            Assert.Contains("No rooms detected", output.ToString());
            Assert.Empty(Texts(host));
            Assert.Empty(Dimensions(host));
        }

        [Fact]
        public void ChatRoomNamesAndAreasLabelEveryRoom()
        {
            var (host, _) = Open(TwoRooms);
            FeatureRunPreferences.SaveAreaSettings(2.5, "sq.m");
            var log = new List<string>();
            ViewRoomsAndAreas.CreateRoomNamesAndAreas(host.Document.Editor, host.Document.Database, log.Add, skipPrompts: true, bubbleAllRooms: true, textHeight: 0);

            var texts = Texts(host);
            // Two room names plus two area labels.
            Assert.True(texts.Count == 4, string.Join("\n", log));
            // Area to two decimals in the saved sq.m unit: 4 x 3 = 12.00.
            Assert.Contains(texts, t => t.TextString == "12.00 sq.m" && Inside(RoomA, t.AlignmentPoint));
            // Only the names go on AI_TEXT.
            Assert.Equal(2, texts.Count(t => t.Layer == "AI_TEXT"));
            Assert.Contains("Added 2 room name(s) and 2 area label(s)", log.Last());
        }

        [Fact]
        public void RoomDimensionsServiceRoundTripDrawsTheRoomsSizes()
        {
            var (host, _) = Open(TwoRooms);
            var ed = host.Document.Editor;
            var db = host.Document.Database;
            var geometry = CommandHandler.CollectRoomDimensionsGeometryForApi(ed, db, false);
            // 0.5 is the dimension line offset used below. " m" is the suffix that becomes "<> m",
            // where <> stands for the measured value.
            var response = CommandHandler.CallRoomDimensionsApiAsync(geometry, 0.25, 0.5, " m", false).GetAwaiter().GetResult();

            Assert.Equal(4, DimensionPlacer.ApplyServerRoomDimensions(ed, db, response.Dimensions, 0.25, " m"));
            var dims = Dimensions(host);
            Assert.Equal(new[] { 3.0, 3.0, 4.0, 5.0 }, Lengths(dims));
            // Room A's width runs along its bottom wall, its dimension line the options' 0.5 below.
            Assert.Contains(dims, d => Math.Abs(d.DimLinePoint.Y + 0.5) < 1e-9 && d.DimensionText == "<> m");
        }

        [Fact]
        public void AreaUnitsFollowTheDrawingUnitTable()
        {
            // One inch is 0.0254 m. Undefined units are treated as meters.
            Assert.Equal(0.0254, Units.LengthUnitToMeters(UnitsValue.Inches), 12);
            Assert.Equal(1.0, Units.LengthUnitToMeters(UnitsValue.Undefined));
            // 1 mm² = 1e-6 m². 1 ft² = 144 in². 1 cm² = 100 mm². ModelUnitsSquared is 1 whatever
            // the drawing units.
            Assert.Equal(1e-6, Units.AreaFactor(Db(UnitsValue.Millimeters), Units.AreaUnits.SquareMeters), 15);
            Assert.Equal(144.0, Units.AreaFactor(Db(UnitsValue.Feet), Units.AreaUnits.SquareInches), 9);
            Assert.Equal(100.0, Units.AreaFactor(Db(UnitsValue.Centimeters), Units.AreaUnits.SquareMillimeters), 9);
            Assert.Equal(1.0, Units.AreaFactor(Db(UnitsValue.Millimeters), Units.AreaUnits.ModelUnitsSquared));
        }

        [Fact]
        public void RoomDetectorClosesLoopsWithinTheGapAndRefusesOpenChains()
        {
            // Room B closes across its 0.03 gap; a partition ending on both long walls splits it;
            // a chain left open by 0.2 is no room.
            var rooms = Detect(TwoRooms, @"
                { ""type"": ""line"", ""layer"": ""WALL-INTERIOR"", ""start"": [8,0], ""end"": [8,3] },
                { ""type"": ""line"", ""layer"": ""WALL-INTERIOR"", ""start"": [20,0], ""end"": [24,0] },
                { ""type"": ""line"", ""layer"": ""WALL-INTERIOR"", ""start"": [24,0], ""end"": [24,3] },
                { ""type"": ""line"", ""layer"": ""WALL-INTERIOR"", ""start"": [24,3], ""end"": [20,3] },
                { ""type"": ""line"", ""layer"": ""WALL-INTERIOR"", ""start"": [20,3], ""end"": [20,0.2] }");

            // The partition at x = 8 splits B (x 6..11) into 2 x 3 = 6 and 3 x 3 = 9. Room A is
            // 12. The chain at x 20..24 adds nothing.
            Assert.Equal(new[] { 6.0, 9.0, 12.0 }, rooms.Select(r => Math.Round(r.Area, 1)).OrderBy(a => a));
            // Any room from the chain left open by 0.2 would have its centroid past x = 12.
            Assert.DoesNotContain(rooms, r => r.Centroid.X > 12);
        }

        [Fact]
        public void RoomDetectorMeasuresAreaAxesAndAPointInside()
        {
            // An L-shaped room whose centroid lies outside it, and a rectangle turned by 30°; an L with
            // legs 6 and 5, and a rectangle with an extra vertex on its bottom wall, both along the axes.
            var rooms = Detect(@"{ ""layers"": [ { ""name"": ""WALLS"" } ], ""entities"": [
                { ""type"": ""polyline"", ""layer"": ""WALLS"", ""vertices"": [[0,0],[10,0],[10,1],[1,1],[1,10],[0,10]], ""closed"": true },
                { ""type"": ""polyline"", ""layer"": ""WALLS"", ""vertices"": [[20,0],[23.4641,2],[22.4641,3.7321],[19,1.7321]], ""closed"": true },
                { ""type"": ""polyline"", ""layer"": ""WALLS"", ""vertices"": [[30,0],[36,0],[36,2],[32,2],[32,5],[30,5]], ""closed"": true },
                { ""type"": ""polyline"", ""layer"": ""WALLS"", ""vertices"": [[40,0],[41.5,0],[44,0],[44,3],[40,3]], ""closed"": true } ] }");

            // sin 2θ = 0 accepts any multiple of 90°, so axes along either direction pass. Only
            // the last two rooms lie past x = 29.
            Assert.All(rooms.Where(r => r.Centroid.X > 29), r => Assert.Equal(0.0, Math.Sin(2 * r.AxisAngle), 9));
            // The second L also has 6 vertices, so it is excluded by position.
            var l = rooms.Single(r => r.Boundary.NumberOfVertices == 6 && r.Centroid.X < 15);
            // 10 x 1 + 1 x 9 = 19.
            Assert.Equal(19.0, l.Area, 9);
            // The true centroid is about (2.87, 2.87), outside both legs. Centroid must be a point
            // inside the boundary instead.
            Assert.True(PolygonUtils.ContainsPoint(l.Boundary, l.Centroid));
            // The fourth room has 5 vertices, so only the turned rectangle has 4.
            var turned = rooms.Single(r => r.Boundary.NumberOfVertices == 4);
            // Sides 4 and 2, so area 8. Three places because the vertices are rounded to 4
            // decimals.
            Assert.Equal(8.0, turned.Area, 3);
            // Accepts 30° or 210°, since only the axis direction matters.
            Assert.Equal(0.0, Math.Sin(turned.AxisAngle - Math.PI / 6), 3);
            Assert.Equal(0.0, turned.MajorAxis.DotProduct(turned.MinorAxis), 9);
        }

        [Fact]
        public void GeometryIndexFindsWallsAtAnyElevationWithAFlatQuery()
        {
            var db = DrawingFile.FromJson(JObject.Parse(@"{ ""layers"": [ { ""name"": ""WALLS"" } ], ""entities"": [
                { ""type"": ""polyline"", ""layer"": ""WALLS"", ""vertices"": [[0,0],[4,0],[4,3]], ""elevation"": 3 } ] }"));
            var index = new GeometryIndex();
            index.BuildIndex(db, Layers.GetWallLayers(db), new List<string>(), new List<string>());

            // The wall sits at elevation 3 while the query box is flat at z = 0, so the index must
            // ignore Z.
            Assert.NotEmpty(index.QueryAABB(new Extents3d(new Point3d(-1, -1, 0), new Point3d(5, 5, 0))));
        }

        /// <summary>Runs a command and pumps until its last message shows (its service call may outlast the host's quiet pump).</summary>
        private static void Run(Host host, StringWriter output, string command, string lastMessage)
        {
            host.Execute(command);
            // Gives up after 20 s without failing. Callers assert on what was drawn afterwards.
            for (var sw = System.Diagnostics.Stopwatch.StartNew(); !output.ToString().Contains(lastMessage) && sw.ElapsedMilliseconds < 20000;)
                host.Pump(quietMs: 50);
        }

        private static List<RoomRegion> Detect(string drawing, string moreEntities = null)
        {
            var root = JObject.Parse(drawing);
            // Merge appends the extra entities after the drawing's own.
            if (moreEntities != null) ((JArray)root["entities"]).Merge(JArray.Parse("[" + moreEntities + "]"));
            var db = DrawingFile.FromJson(root);
            var index = new GeometryIndex();
            index.BuildIndex(db, Layers.GetWallLayers(db), new List<string>(), new List<string>());
            return RoomDetector.DetectRooms(db, index);
        }

        private static Database Db(UnitsValue units) => new Database { Insunits = units };

        private static bool Inside(Extents3d room, Point3d p) =>
            p.X > room.MinPoint.X && p.X < room.MaxPoint.X && p.Y > room.MinPoint.Y && p.Y < room.MaxPoint.Y;

        /// <summary>
        /// Rounded and sorted so that floating noise and drawing order do not affect comparisons.
        /// </summary>
        private static double[] Lengths(IEnumerable<AlignedDimension> dims) =>
            dims.Select(d => Math.Round(d.XLine1Point.DistanceTo(d.XLine2Point), 6)).OrderBy(v => v).ToArray();

        private static List<DBText> Texts(Host host) => ModelSpace(host).OfType<DBText>().ToList();

        private static List<AlignedDimension> Dimensions(Host host) => ModelSpace(host).OfType<AlignedDimension>().ToList();

        private static List<Entity> ModelSpace(Host host)
        {
            var db = host.Document.Database;
            // Read only. The transaction is disposed without commit.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                return ms.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
            }
        }

        /// <summary>A host with the plug-in loaded, on the drawing given, signed in at the service stand-in unless asked not to.</summary>
        private static (Host, StringWriter) Open(string drawing, string input = "", bool signIn = true)
        {
            TestService.Start();
            if (signIn) Assert.True(TestService.SignInWithCredits("rooms@example.test"));
            var output = new StringWriter();
            return (HostTests.Start(drawing, output, input), output);
        }
    }
}
