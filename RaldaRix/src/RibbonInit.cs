/*
 * Registers the extension with AutoCAD, adds a "SybeVik Employee" ribbon tab whose button opens
 * the chat palette, and adds the bundle's parent folder to TRUSTEDPATHS. Initialize only hands
 * start-up to LanretiaStartupCoordinator. EnsureRibbon tries to build the tab at once. If the
 * ribbon is not there yet, it subscribes once to ComponentManager.ItemInitialized and retries on
 * each event until the tab exists. UpdateChatButtonLabel later finds the same button by its tab id
 * and command parameter. Terminate persists usage, shuts down logging and removes the ribbon hook.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using RaldaRix.Services;

[assembly: ExtensionApplication(typeof(RaldaRix.RibbonInit))]

namespace RaldaRix
{
    /// <summary>
    /// Creates the SybeVik Employee ribbon tab with a SybeVik button that opens the chat palette.
    /// </summary>
    public class RibbonInit : IExtensionApplication
    {
        /// <summary>
        /// TabId is the key for finding the tab both when building it and when relabelling.
        /// ChatCommand is also the button's CommandParameter, which is how UpdateChatButtonLabel
        /// finds the button after its text has changed.
        /// </summary>
        private const string TabId = "Lanretia_Tab";
        private const string ChatCommand = "LANRETIA";
        /// <summary>
        /// _ribbonCreated becomes true only once the tab is confirmed present.
        /// _itemInitializedHooked is a 0/1 flag changed through Interlocked, so the handler is
        /// subscribed at most once.
        /// </summary>
        private static bool _ribbonCreated;
        private static int _itemInitializedHooked;

        public void Initialize()
        {
            // Any exception from start-up registration is swallowed so it does not escape
            // Initialize.
            try { LanretiaStartupCoordinator.RegisterExtensionInitialize(); } catch { }
        }

        /// <summary>The RibbonControl may not be alive yet—retry when ribbon items are initialized.</summary>
        public static void EnsureRibbon()
        {
            TryCreateRibbon();
            if (_ribbonCreated) return;
            // Exchange returns the old value, so only the first caller sees 0 and subscribes, and
            // later callers see 1 and return. If subscribing throws, the flag is reset to 0 so a
            // later call can try again.
            if (System.Threading.Interlocked.Exchange(ref _itemInitializedHooked, 1) != 0) return;
            try { ComponentManager.ItemInitialized += OnRibbonReadyOnce; }
            catch { System.Threading.Interlocked.Exchange(ref _itemInitializedHooked, 0); }
        }

        public void Terminate()
        {
            // Usage is saved only when the bootstrap has run. Each shutdown step has its own try,
            // so a failure in one does not skip the others.
            try { if (LanretiaBootstrap.IsInitialized) UsageTracker.Instance.PersistCurrentSync(); } catch { }
            try { EventLogger.Shutdown(); } catch { }
            // Unsubscribing is needed if the ribbon never became available and the retry handler
            // is still attached.
            try { ComponentManager.ItemInitialized -= OnRibbonReadyOnce; } catch { }
        }

        /// <summary>
        /// Runs on every ribbon item initialization until the tab is present, then detaches itself.
        /// Exceptions are swallowed because it is an event callback.
        /// </summary>
        private static void OnRibbonReadyOnce(object sender, RibbonItemEventArgs e)
        {
            try
            {
                TryCreateRibbon();
                if (_ribbonCreated)
                {
                    try { ComponentManager.ItemInitialized -= OnRibbonReadyOnce; } catch { }
                }
            }
            catch { }
        }

        private static void TryCreateRibbon()
        {
            if (_ribbonCreated) return;
            CreateOrUpdateRibbon();
            // Success is measured by looking the tab up again, not by CreateOrUpdateRibbon
            // returning, since that method returns quietly when the ribbon is null.
            _ribbonCreated = IsRibbonPresent();
        }

        private static bool IsRibbonPresent()
        {
            var ribbon = ComponentManager.Ribbon;
            return ribbon != null && ribbon.Tabs.Any(t => t.Id == TabId);
        }

        /// <summary>
        /// Reuses an existing tab and "Tools" panel, so repeated calls add no duplicates. The
        /// button is added only when the panel is newly created.
        /// </summary>
        private static void CreateOrUpdateRibbon()
        {
            var ribbon = ComponentManager.Ribbon;
            if (ribbon == null) return;
            var tab = ribbon.Tabs.FirstOrDefault(t => t.Id == TabId);
            if (tab == null)
            {
                tab = new RibbonTab { Title = "SybeVik Employee", Id = TabId };
                ribbon.Tabs.Add(tab);
            }
            var panel = tab.Panels.FirstOrDefault(p => p.Source?.Title == "Tools");
            if (panel == null)
            {
                var panelSource = new RibbonPanelSource { Title = "Tools" };
                panel = new RibbonPanel { Source = panelSource };
                tab.Panels.Add(panel);
                var button = new RibbonButton
                {
                    Text = "SybeVik",
                    ShowText = true,
                    ShowImage = true,
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    CommandParameter = ChatCommand,
                    CommandHandler = new AcadCommandHandler()
                };
                panelSource.Items.Add(button);
            }
            // The tab is made the selected tab on every call.
            tab.IsActive = true;
        }

        /// <summary>Updates the chat button label from the intern name.</summary>
        public static void UpdateChatButtonLabel(string internName)
        {
            try
            {
                // "AI Intern" in any case becomes "AI Employee", so "ai intern" ends up as "AI
                // Employee (SybeVik)" because it does not end in "'s".
                var name = string.Equals(internName, "AI Intern", StringComparison.OrdinalIgnoreCase) ? "AI Employee" : internName;
                var ribbon = ComponentManager.Ribbon;
                if (ribbon == null) return;
                var tab = ribbon.Tabs.FirstOrDefault(t => t.Id == TabId);
                var panel = tab?.Panels.FirstOrDefault(p => p.Source?.Title == "Tools");
                // The button is matched by CommandParameter rather than Text, because Text is the
                // value this method rewrites.
                var button = panel?.Source?.Items != null
                    ? panel.Source.Items.OfType<RibbonButton>().FirstOrDefault(b => b.CommandParameter as string == ChatCommand)
                    : null;
                if (button != null)
                {
                    // A possessive name such as "Sam's" becomes "Sam's AI Employee"; otherwise
                    // "Milo" becomes "Milo (SybeVik)". A null name throws here and is swallowed,
                    // leaving the label unchanged.
                    button.Text = name.EndsWith("'s", StringComparison.Ordinal) ? name + " AI Employee" : name + " (SybeVik)";
                }
            }
            catch { }
        }

        private class AcadCommandHandler : ICommand
        {
            /// <summary>
            /// CanExecute is always true and the event accessors do nothing, so the button is never
            /// disabled.
            /// </summary>
            public bool CanExecute(object parameter) => true;
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public void Execute(object parameter)
            {
                try
                {
                    LanretiaBootstrap.OpenLanretia();
                }
                catch (System.Exception ex)
                {
                    try
                    {
                        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                        // If opening the palette throws, the error is echoed on the command line
                        // and the command is queued as typed input instead.
                        doc?.Editor?.WriteMessage("\n[Lanretia] Error showing palette: " + ex.Message);
                        // As a fallback, send LANRETIA at the prompt.
                        doc?.SendStringToExecute("LANRETIA\n", false, false, true);
                    }
                    catch { }
                }
            }
        }
    }

    /// <summary>Adds the parent folder of Lanretia.bundle to TRUSTEDPATHS so the bundle works on any machine.</summary>
    internal static class TrustedPathHelper
    {
        private const string TrustedPathsVar = "TRUSTEDPATHS";
        /// <summary>
        /// A trailing "\..." on a TRUSTEDPATHS entry also trusts the folder's subfolders.
        /// </summary>
        private const string SubfolderSuffix = "\\...";

        public static void EnsureBundlePathIsTrusted()
        {
            try
            {
                string parentPath = GetBundleParentPath();
                if (string.IsNullOrEmpty(parentPath)) return;
                // For example, "C:\Addins\" becomes "C:\Addins", and the entry becomes
                // "C:\Addins\...".
                parentPath = parentPath.TrimEnd('\\');
                string entryToAdd = parentPath + SubfolderSuffix;

                object current;
                try { current = Application.GetSystemVariable(TrustedPathsVar); }
                catch { return; }

                string existing = (current as string) ?? string.Empty;
                // This is a case-insensitive substring test, so any existing text containing the
                // parent path counts as present and the variable is left unchanged.
                if (existing.IndexOf(parentPath, StringComparison.OrdinalIgnoreCase) >= 0) return;

                // The new entry is joined with one semicolon, e.g. "C:\Tools;" becomes
                // "C:\Tools;C:\Addins\...". An empty or blank value is replaced outright.
                string newValue = string.IsNullOrWhiteSpace(existing)
                    ? entryToAdd
                    : existing.TrimEnd(';') + ";" + entryToAdd;

                Application.SetSystemVariable(TrustedPathsVar, newValue);
            }
            catch { }
        }

        private static string GetBundleParentPath()
        {
            try
            {
                string location = Assembly.GetExecutingAssembly().Location;
                // An empty Location, as for an assembly loaded from bytes, means no bundle folder
                // can be found.
                if (string.IsNullOrEmpty(location)) return null;

                var current = new DirectoryInfo(Path.GetDirectoryName(location) ?? "");
                DirectoryInfo bundleDir;

                // Accepts the assembly sitting directly in Lanretia.bundle or one folder below it;
                // any other layout yields null and nothing is changed.
                if (string.Equals(current.Name, "Lanretia.bundle", StringComparison.OrdinalIgnoreCase))
                    bundleDir = current;
                else if (current.Parent != null && string.Equals(current.Parent.Name, "Lanretia.bundle", StringComparison.OrdinalIgnoreCase))
                    bundleDir = current.Parent;
                else
                    return null;

                // The folder above the bundle is returned, e.g. C:\Addins for
                // C:\Addins\Lanretia.bundle\Contents\x.dll.
                return bundleDir.Parent != null ? bundleDir.Parent.FullName : null;
            }
            catch { return null; }
        }
    }
}
