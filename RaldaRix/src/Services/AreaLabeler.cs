using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace RaldaRix.Services
{
    /// <summary>
    /// Writes the area labels returned by the server, through the same text placement as room
    /// names.
    /// </summary>
    public static class AreaLabeler
    {
        /// <summary>
        /// The server's text is written as given; without one the label is the converted area with
        /// two decimals and its units, e.g. "12.00 sq.m". Returns the number of texts written.
        /// </summary>
        public static int ApplyServerAreaLabels(Editor ed, Database db, List<ServerAreaLabelInstruction> labels, double textHeight)
        {
            if (labels == null) return 0;
            return TextPlacement.PlaceTexts(ed, db, labels.Where(l => l?.Position != null).Select(l => (
                string.IsNullOrWhiteSpace(l.Text)
                    ? (l.ConvertedArea.ToString("0.00", CultureInfo.InvariantCulture) + " " + l.Units).Trim()
                    : l.Text,
                l.Position,
                string.IsNullOrWhiteSpace(l.Layer) ? "AI_AREA" : l.Layer)), textHeight);
        }
    }
}
