using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using RaldaRix;
using RaldaRix.Services;
using Xunit;

namespace RaldaRix.Tests
{
    public class IntentTests
    {
        [Fact]
        public void Parse_reads_each_workflow_with_its_values()
        {
            var cl = Assert.IsType<WorkflowCenterLineIntent>(IntentParser.Parse("Create center line plan layer scan text height 3"));
            Assert.False(cl.UseSelectedGeometry);
            Assert.Equal("COLUMNS", cl.ColumnLayer); // "layer scan" names no layer
            Assert.Equal(3, cl.TextHeight);
            Assert.Equal("cols", Assert.IsType<WorkflowCenterLineIntent>(IntentParser.Parse("center line plan on layer cols")).ColumnLayer);

            var rn = Assert.IsType<WorkflowRoomNamesIntent>(IntentParser.Parse("add room names text height 4"));
            Assert.Equal(4, rn.TextHeight);
            var ar = Assert.IsType<WorkflowAreaIntent>(IntentParser.Parse("add area in square feet"));
            Assert.Equal("sq.ft", ar.Units);
            Assert.Equal(2.5, ar.TextHeight);
            var rd = Assert.IsType<WorkflowRoomDimensionsIntent>(IntentParser.Parse("add room dimensions offset 1.5 mm"));
            Assert.Equal(1.5, rd.Offset);
            Assert.Equal("mm", rd.UnitsSuffix);
        }

        [Theory]
        [InlineData("create double line plan 230 mm", 0.23)]
        [InlineData("double line plan 0.3 m", 0.3)]
        [InlineData("double line plan 25cm", 0.25)]
        [InlineData("double line plan 200 main", 0.2)] // "main" is no unit: 200 mm
        [InlineData("create double line plan", 0.23)]
        public void Parse_reads_double_line_thickness_in_metres(string text, double metres)
        {
            var dl = Assert.IsType<WorkflowDoubleLineIntent>(IntentParser.Parse(text));
            Assert.Equal(metres, dl.ExteriorThickness, 9);
            Assert.Equal("AI_WALLS_DOUBLE", dl.TargetLayer);
        }

        [Fact]
        public void Parse_sends_help_questions_and_empty_text_to_their_intents()
        {
            Assert.Equal("Help with layers", Assert.IsType<HelpIntent>(IntentParser.Parse("Help with layers")).Topic);
            Assert.Equal("  why is my hatch slow ", Assert.IsType<FallbackIntent>(IntentParser.Parse("  why is my hatch slow ")).Original);
            Assert.Equal(string.Empty, Assert.IsType<FallbackIntent>(IntentParser.Parse("   ")).Original);
            Assert.Null(Assert.IsType<VectorizeIntent>(IntentParser.Parse("vectorize")).FilePath);
        }

        private static Document OpenDrawing()
        {
            CursorSimulator.DefaultDelayMs = 0;
            PreferencesService.Initialize("intent-tests");
            return Application.DocumentManager.Add(new Database(), "intents.dwg");
        }

        private static string Typed(Document doc)
        {
            lock (doc.PendingInput) return string.Concat(doc.PendingInput);
        }

        // The chat's typed commands (OnPrompt → AdaptToServiceAction → CursorSimulator).
        [Theory]
        [InlineData("draw line 0,0 to 10,5", "LINE\n0,0\n10,5\n\n")]
        [InlineData("zoom extents", "ZOOM\nE\n")]
        [InlineData("clean up the plan", "ZOOM\nE\nJOIN\n\n\n")]
        public void Typed_chat_command_reaches_the_command_line(string text, string expected)
        {
            var doc = OpenDrawing();
            var action = CommandExecutor.ToServiceAction(IntentParser.Parse(text));
            CursorSimulator.Run(action.Name, action.Args);
            Assert.Equal(expected, Typed(doc));
        }

        public static IEnumerable<object[]> Actions() => new[]
        {
            new object[] { new DrawLineIntent { X1 = 1.5, Y1 = 2, X2 = -3, Y2 = 4 }, "LINE\n1.5,2\n-3,4\n\n" },
            new object[] { new DrawPolylineIntent { Polyline = new Polyline2 { Points = { new Point2(0, 0), new Point2(5, 0), new Point2(5, 5) } } }, "PLINE\n0,0\n5,0\n5,5\n\n" },
            new object[] { new DrawPolylineIntent { Polyline = new Polyline2 { Points = { new Point2(0, 0), new Point2(5, 0), new Point2(5, 5) }, Closed = true } }, "PLINE\n0,0\n5,0\n5,5\nC\n" },
            new object[] { new MoveIntent { Dx = 2, Dy = -1 }, "MOVE\n\n0,0\n2,-1\n" },
            new object[] { new RotateIntent { Degrees = 90, Cx = 1, Cy = 2 }, "ROTATE\n\n1,2\n90\n" },
            new object[] { new RotateIntent { Degrees = 45, Cx = 1 }, "ROTATE\n" },
            new object[] { new CleanupIntent(), "ZOOM\nE\nJOIN\n\n\n" },
        };

        [Theory]
        [MemberData(nameof(Actions))]
        public async Task CommandExecutor_types_the_exact_input_with_its_enters(IntentBase intent, string expected)
        {
            var doc = OpenDrawing();
            var reply = await CommandExecutor.ExecuteAsync(ChatAction.From(intent));
            Assert.DoesNotContain("Error", reply);
            Assert.Equal(expected, Typed(doc));
        }
    }
}
