/*
 * Registers with AutoCAD as the extension entry point; loading does nothing, and unloading stops
 * the event logger and ignores any exception it throws.
 */
using Autodesk.AutoCAD.Runtime;

namespace RaldaRix
{
    public class AppInit : IExtensionApplication
    {
        public void Initialize()
        {
        }

        public void Terminate()
        {
            try
            {
                EventLogger.Shutdown();
            }
            catch
            {
                // ignore shutdown errors
            }
        }
    }
}
