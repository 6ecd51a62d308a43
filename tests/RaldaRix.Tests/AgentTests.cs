using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AcadHost;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;
using RaldaRix.Services;
using Xunit;

namespace RaldaRix.Tests
{
    /// <summary>
    /// The drawing agent: turns through DrawingAgent and the interactive calls, in the host
    /// against the service stand-in, as RunAgentTurnAsync routes them; the reply mapping; the recognizer.
    /// </summary>
    public class AgentTests
    {
        private static bool SignedIn => TestService.SignInWithCredits("agent@lanretia.test");

        public AgentTests() => TestService.Start();

        [Fact]
        public void WallDoorAndDeleteTurns()
        {
            var (host, output) = Open(null);
            var ask = Turn(host, "draw a wall").Schema;
            Assert.Equal("wall", ask.TaskId);
            Assert.Contains("How long and how thick", ask.AskUser.Question);
            Assert.Empty(Lines(host));

            Assert.True(Turn(host, "draw a 4 m wall 230 mm thick").Result.Success);
            var faces = Lines(host);
            Assert.Equal(2, faces.Count);
            Assert.All(faces, l => Assert.Equal(4000, l.Length, 6));
            Assert.Equal(230, Math.Abs(faces[0].StartPoint.Y - faces[1].StartPoint.Y), 6);

            host.Select("ALL");
            Assert.Equal("door_placement", Turn(host, "add a 0.9 m door").Schema.TaskId);
            var lines = Lines(host);
            Assert.Equal(4, lines.Count(l => Math.Abs(l.Length - 1550) < 1e-6));
            Assert.Single(lines, l => Math.Abs(l.Length - 900) < 1e-6 && Math.Abs(l.StartPoint.X - l.EndPoint.X) < 1e-6);
            Assert.Equal(900, Model(host).OfType<Arc>().Single().Radius, 6);

            host.Select("ALL");
            var asked = Turn(host, "delete the selected wall");
            Assert.False(asked.Result.Success);
            Assert.Contains("Delete those too?", output.ToString());
            Assert.Equal(6, Model(host).Count);
            Assert.Equal(4, asked.Context.ExistingWallHandles.Count);

            var done = Turn(host, "include", asked.Context.ExistingWallHandles, "edit");
            Assert.True(done.Result.Success);
            Assert.Empty(Model(host));
        }

        [Fact]
        public void RoomQueryAndColumnMoveTurns()
        {
            var (host, output) = Open(@"{""units"":""Millimeters"",""layers"":[{""name"":""COLUMNS""}],""entities"":[
                {""type"":""circle"",""layer"":""COLUMNS"",""center"":[10000,10000],""radius"":200}]}");
            // The answer to the question is read with the request it answers.
            var ask = Turn(host, "draw a room at 0,0").Schema.AskUser.Question;
            var conversation = new List<Dictionary<string, string>>
            {
                new Dictionary<string, string> { ["role"] = "user", ["content"] = "draw a room at 0,0" },
                new Dictionary<string, string> { ["role"] = "assistant", ["content"] = ask },
            };
            Assert.True(Turn(host, "4 m by 3 m, 230 mm thick", null, "room", conversation).Result.Success);
            Assert.Equal(8, Lines(host).Count);

            Assert.True(Turn(host, "how many rooms").Result.Success);
            var doc = host.Document;
            int rooms = AgentSceneReader.Read(doc.Editor, doc.Database).CountsByKind["room"];
            Assert.Contains(rooms + (rooms == 1 ? " room " : " rooms ") + "in the view", output.ToString());

            host.Select("L=COLUMNS");
            Assert.True(Turn(host, "move the selected column 1 m east").Result.Success);
            Assert.Equal(new Point3d(11000, 10000, 0), Model(host).OfType<Circle>().Single().Center);

            // A column on a locked layer stays; the rest of the selection still moves.
            (host, _) = Open(@"{""units"":""Millimeters"",""layers"":[{""name"":""COLUMNS""},{""name"":""OLD"",""locked"":true}],""entities"":[
                {""type"":""circle"",""layer"":""COLUMNS"",""center"":[0,0],""radius"":200},{""type"":""circle"",""layer"":""OLD"",""center"":[5000,0],""radius"":200}]}");
            host.Select("ALL");
            Assert.True(Turn(host, "move the selected columns 1 m east").Result.Success);
            Assert.Equal(new[] { 1000.0, 5000 }, Model(host).OfType<Circle>().Select(c => c.Center.X));
        }

        [Fact]
        public void DoorAtAWallsStartLeavesNoStubOfTheFaces()
        {
            var (host, _) = Open(@"{""units"":""Millimeters"",""layers"":[{""name"":""WALLS""}],""entities"":[
                {""type"":""line"",""layer"":""WALLS"",""start"":[0,0],""end"":[4000,0]},
                {""type"":""line"",""layer"":""WALLS"",""start"":[0,230],""end"":[4000,230]}]}");
            host.Select("ALL");
            Turn(host, "add a 0.9 m door at the start");
            var lines = Lines(host);
            Assert.All(lines, l => Assert.True(l.Length > 1, "zero-length line left"));
            Assert.All(lines.Where(l => l.Layer == "WALLS"), l => Assert.Equal(900, Math.Min(l.StartPoint.X, l.EndPoint.X), 6));
        }

        [Fact]
        public void RecognizerPairsWallsByThicknessFindsDoorsByArcAndColumnsBySize()
        {
            var found = Recognize(
                Line(0, 0, 4000, 0), Line(0, 230, 4000, 230),               // 230 mm: a wall
                Line(0, 5000, 4000, 5000), Line(0, 5030, 4000, 5030),       // 30 mm: too thin
                Line(0, 9000, 4000, 9000), Line(0, 9600, 4000, 9600),       // 600 mm: too thick
                new Arc(new Point3d(1000, 115, 0), 900, 0, Math.PI / 2), Line(1000, 115, 1000, 1015),
                new Circle(new Point3d(20000, 0, 0), Vector3d.ZAxis, 200),   // 400 mm column
                new Circle(new Point3d(25000, 0, 0), Vector3d.ZAxis, 50),
                new Circle(new Point3d(30000, 0, 0), Vector3d.ZAxis, 800));
            var wall = found.Single(e => e.Kind == "wall");
            Assert.Equal(("high", 230.0, 115.0), (wall.Confidence, Math.Round(wall.ThicknessDrawing, 6), wall.CenterY));
            var door = found.Single(e => e.Kind == "door");
            Assert.Equal(("high", wall.Id), (door.Confidence, door.HostId));
            Assert.Equal(20000, found.Single(e => e.Kind == "column").CenterX);
            // A square column of four stubs, one of them drawn the other way round.
            Assert.Equal(250, Recognize(Line(0, 0, 500, 0), Line(500, 500, 500, 0), Line(500, 500, 0, 500), Line(0, 500, 0, 0)).Single(e => e.Kind == "column").CenterX, 6);
            // Two rooms, 20 m² and 12 m², of 200 mm walls that meet at their ends: each is a room.
            Entity[] Wall(double x1, double y1, double x2, double y2) => y1 == y2
                ? new Entity[] { Line(x1, y1 - 100, x2, y2 - 100), Line(x1, y1 + 100, x2, y2 + 100) }
                : new Entity[] { Line(x1 - 100, y1, x2 - 100, y2), Line(x1 + 100, y1, x2 + 100, y2) };
            var plan = new[] { Wall(0, 0, 5000, 0), Wall(5000, 0, 8000, 0), Wall(0, 4000, 5000, 4000), Wall(5000, 4000, 8000, 4000),
                Wall(0, 0, 0, 4000), Wall(8000, 0, 8000, 4000), Wall(5000, 0, 5000, 4000) };
            Assert.Equal(new[] { 12.0, 20 }, Recognize(plan.SelectMany(w => w).ToArray()).Where(e => e.Kind == "room").Select(e => Math.Round(e.Size, 6)).OrderBy(a => a));
        }

        [Fact]
        public void RecognizerKeepsEdgeWidthsAndCentresSlidingDoorsWhicheverWayTheyAreDrawn()
        {
            // A zero-length edge carrying a width must not make the hairline edge before it a wide bar.
            var face = new Polyline();
            face.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
            face.AddVertexAt(1, new Point2d(4000, 0), 0, 50, 50);
            face.AddVertexAt(2, new Point2d(4000, 0), 0, 0, 0);
            Assert.Single(Recognize(face, Line(0, 230, 4000, 230)), e => e.Kind == "wall");

            var leafA = Line(2000, 80, 3000, 80);
            var leafB = Line(3800, 150, 2800, 150);
            leafA.Layer = leafB.Layer = "A-DOOR";
            var door = Recognize(Line(0, 0, 6000, 0), Line(0, 230, 6000, 230), leafA, leafB).Single(e => e.Kind == "door");
            Assert.Equal(2900, door.CenterX, 6);
        }

        // ── harness ─────────────────────────────────────────────────────────

        private sealed class TurnResult
        {
            public DrawingAgentSchema Schema;
            public AgentWallResult Result;
            public AgentWallContext Context;
        }

        private static (Host, StringWriter) Open(string drawing)
        {
            Assert.True(SignedIn);
            var output = new StringWriter();
            var host = HostTests.Start(drawing, output);
            // This test's thread is the host's main thread.
            AutoCadMainThread.RegisterMainThread();
            return (host, output);
        }

        /// <summary>One turn: DrawingAgent, then the interactive call RunAgentTurnAsync schedules for the reply.</summary>
        private static TurnResult Turn(Host host, string text, List<string> handles = null, string openTask = null, List<Dictionary<string, string>> conversation = null)
        {
            var turn = new TurnResult { Schema = DrawingAgent.ExtractAsync(text, openTask ?? TaskKindAgent.InferTaskId(text), null, handles, conversation).Result };
            Assert.NotNull(turn.Schema);
            if (turn.Schema.AskUser != null) return turn;
            var doc = host.Document;
            if (turn.Schema.TaskId == "door_placement") CommandHandler.CreateDoorInteractiveAsync(doc.Editor, doc.Database, text).Wait();
            else CommandHandler.CreateWallsInteractive(doc.Editor, doc.Database, text, turn.Schema.TaskId, turn.Schema.DoorOver, turn.Schema.WindowOver,
                (result, context) => { turn.Result = result; turn.Context = context; });
            return turn;
        }

        private static List<Entity> Model(Host host)
        {
            var db = host.Document.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                return ms.Cast<ObjectId>().Where(id => !id.IsErased).Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
            }
        }

        private static List<Line> Lines(Host host) => Model(host).OfType<Line>().ToList();

        private static Line Line(double x1, double y1, double x2, double y2) => new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0));

        private static List<AgentPlanElement> Recognize(params Entity[] entities)
        {
            var db = new Database();
            var ids = new List<ObjectId>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                foreach (var e in entities)
                {
                    ids.Add(ms.AppendEntity(e));
                    tr.AddNewlyCreatedDBObject(e, true);
                }
                tr.Commit();
            }
            return AgentPlanRecognizer.Recognize(db, ids);
        }
    }
}
