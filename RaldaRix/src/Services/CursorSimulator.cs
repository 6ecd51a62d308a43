using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RaldaRix.Services
{
    /// <summary>
    /// Injects commands into the active editor character by character, as if typed.
    /// </summary>
    public static class CursorSimulator
    {
        /// <summary>
        /// Pause after each character and after the final Enter; a token of n characters takes
        /// about (n + 1) × 150 ms by default.
        /// </summary>
        public static int DefaultDelayMs { get; set; } = 150;

        /// <summary>
        /// Injects one or more typed tokens into the active AutoCAD editor.
        /// </summary>
        public static void Run(params string[] tokens)
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            // Nothing runs without an active drawing.
            if (doc == null) return;

            foreach (string token in tokens)
            {
                // A blank token types only the Enter that ends it ("" stands for Enter).
                TypeToken(doc, token ?? string.Empty);
            }
        }

        /// <summary>
        /// Types a command name, then its arguments.
        /// </summary>
        public static void Run(string name, string[] args)
        {
            var tokens = new List<string> { name };
            tokens.AddRange(args ?? new string[0]);
            Run(tokens.ToArray());
        }

        // Lets one token finish typing before the next one starts.
        private static readonly SemaphoreSlim TypingGate = new SemaphoreSlim(1, 1);

        private static async void TypeToken(Autodesk.AutoCAD.ApplicationServices.Document doc, string token)
        {
            await TypingGate.WaitAsync();
            try
            {
                foreach (char c in token)
                {
                    // Each character is queued as its own string with echo on and activation off.
                    doc.SendStringToExecute(c.ToString(), true, false, false);
                    // Waits without blocking the calling thread, so the editor can run each queued character.
                    await Task.Delay(DefaultDelayMs);
                }

                // A newline ends each token, so every token is submitted on its own.
                doc.SendStringToExecute("\n", true, false, false);
                await Task.Delay(DefaultDelayMs);
            }
            catch (System.Exception ex)
            {
                // Errors are reported in the editor and the remaining tokens still run.
                doc.Editor.WriteMessage($"\n[CursorSimulator] Error typing '{token}': {ex.Message}");
            }
            finally
            {
                TypingGate.Release();
            }
        }

        /// <summary>
        /// Runs a space-separated command string (e.g. "LINE 0,0 100,100").
        /// </summary>
        public static void RunLine(string commandLine)
        {
            if (string.IsNullOrWhiteSpace(commandLine)) return;
            // Splits on spaces only and drops repeats, so "LINE  0,0" gives two tokens; tabs stay
            // inside tokens.
            string[] parts = commandLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Run(parts);
        }
    }
}
