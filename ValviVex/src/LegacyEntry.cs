/*
 * Registers as an AutoCAD extension application with empty load and unload hooks, and maps two
 * command names to one handler that prints a fixed status line to the active drawing's command
 * line.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ValviVex
{
    public sealed class LegacyEntry : IExtensionApplication
    {
        public void Initialize() { }

        public void Terminate() { }

        /// <summary>
        /// Both command names run this same method.
        /// </summary>
        [CommandMethod("LANRETIA")]
        [CommandMethod("LANRETIA_CHAT")]
        public void LanretiaLegacyCommand()
        {
            WriteLegacyAvailabilityMessage();
        }

        private static void WriteLegacyAvailabilityMessage()
        {
            try
            {
                // When no drawing is open, the null-conditional gives a null editor, so nothing is
                // printed.
                Editor editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                if (editor == null)
                    return;

                editor.WriteMessage(
                    "\nLanretia Legacy track is active. Core assistant commands are available; advanced modern AI drawing workflows are capability-gated on legacy hosts.");
            }
            catch
            {
            }
        }
    }
}
