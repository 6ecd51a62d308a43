// Temporary declarations (issue 2, item 7): names that later issues write, with exactly the members
// their callers use and bodies that throw NotImplementedException naming the issue. Each block is
// deleted when its issue writes the real name; none may remain when that issue is resolved.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using RaldaRix.Models;
using RaldaRix.Services;

// ---------------------------------------------------------------- issue 12
namespace RaldaRix.Services
{
    public static class VectorRenderer
    {
        public static void RenderToCurrentDb(VectorResult result, RenderOptions options) => throw new NotImplementedException("issue 12");
    }
}

// ---------------------------------------------------------------- issue 12
namespace RaldaRix
{
    public partial class PaletteHost
    {
        private static Task VectorizeAndRenderAsync(string path, double tolerance, string layer, double strayMarkThreshold, string modelTag) => throw new NotImplementedException("issue 12");
    }
}

// ---------------------------------------------------------------- issue 13
namespace RaldaRix.Services
{
    public static class SectionGenerator
    {
        internal static Task GenerateAsync(Editor ed, Database db, RaldaRix.Ui.ChatPanel panel) => throw new NotImplementedException("issue 13");
        internal static Task GenerateAsync(Editor ed, Database db, RaldaRix.Ui.ChatPanel panel, double floorToFloor, double slabThickness) => throw new NotImplementedException("issue 13");
    }

    public static class SelectionReader
    {
        public static DwgSnapshot ReadCurrentOrPrompt(Editor ed, double compactness, int gapPx, double hatchMaxAreaM2) => throw new NotImplementedException("issue 13");
    }

    public sealed class SelectionSummary
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public int TotalEntities { get; set; }
        public List<string> Layers { get; set; }
        public int SkippedCount { get; set; }
        public int ErrorCount { get; set; }
        public static SelectionSummary FromSnapshot(DwgSnapshot snapshot) => throw new NotImplementedException("issue 13");
    }

    public static class ModelPayloadBuilder
    {
        public static Task<string> BuildReadSelectionPayloadAsync(DwgSnapshot snapshot) => throw new NotImplementedException("issue 13");
    }
}
