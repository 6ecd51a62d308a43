using System.IO;
using System.Threading;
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

        // The synchronous path on the host's main thread, whose context runs posted work only while it pumps.
        [Fact]
        public void Synchronous_cleanup_on_the_main_thread_returns()
        {
            string reply = null, typed = null;
            var main = new Thread(() =>
            {
                var host = HostTests.Start(null, new StringWriter());
                CursorSimulator.DefaultDelayMs = 0;
                reply = CommandExecutor.Execute(ChatAction.From((IntentBase)IntentParser.Parse("clean up the plan")));
                typed = Typed(host.Document);
            }) { IsBackground = true };
            main.Start();
            Assert.True(main.Join(10000), "Execute never returned");
            Assert.Equal("Cleanup completed (cursor-simulated).", reply);
            Assert.Equal("ZOOM\nE\nJOIN\n\n\n", typed);
        }
    }
}
