// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.ApplicationServices): the application, its
// documents and their events, system variables and the Idle event. The host program (AcadHost)
// opens the documents and raises the events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public partial class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }
        public string GlobalCommandName { get; }
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public partial class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document doc) { Document = doc; }
        public Document Document { get; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public partial class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name, bool changed) { Name = name; Changed = changed; }
        public string Name { get; }
        public bool Changed { get; }
    }

    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public sealed partial class DocumentLock : IDisposable
    {
        /// <summary>
        /// Unlocking does nothing in this stub. In AutoCAD, disposing the lock releases the
        /// document lock that LockDocument took.
        /// </summary>
        public void Dispose() { }
    }

    public partial class Document
    {
        public Document(Database db, string name)
        {
            Database = db;
            Name = name;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; internal set; }
        /// <summary>The document window; its title is the drawing's path.</summary>
        public MainWindowInfo Window { get; } = new MainWindowInfo();

        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event CommandEventHandler CommandFailed;

        /// <summary>Text queued with SendStringToExecute, run by the host when it is idle.</summary>
        public Queue<string> PendingInput { get; } = new Queue<string>();

        public DocumentLock LockDocument() => new DocumentLock();
        /// <summary>
        /// The activate, wrapUpInactiveDoc and echoCommand flags are ignored here. AutoCAD honours
        /// them, for example by echoing the text when echoCommand is true.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            lock (PendingInput) PendingInput.Enqueue(command);
        }

        // The host raises the command events around each command it runs.
        public void RaiseCommandWillStart(string name) => CommandWillStart?.Invoke(this, new CommandEventArgs(name));
        public void RaiseCommandEnded(string name) => CommandEnded?.Invoke(this, new CommandEventArgs(name));
        public void RaiseCommandFailed(string name) => CommandFailed?.Invoke(this, new CommandEventArgs(name));
    }

    public static partial class DocumentExtension
    {
        /// <summary>The COM document object; there is no COM here, so the document itself stands for it.</summary>
        public static object GetAcadDocument(this Document doc) => doc;
    }

    public partial class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _docs = new List<Document>();
        public Document MdiActiveDocument { get; private set; }

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;
        public event DocumentCollectionEventHandler DocumentBecameCurrent;

        /// <summary>Adds an opened drawing and makes it the active one (the host calls this).</summary>
        public Document Add(Database db, string name)
        {
            var doc = new Document(db, name);
            _docs.Add(doc);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            Activate(doc);
            return doc;
        }

        public void Activate(Document doc)
        {
            MdiActiveDocument = doc;
            HostApplicationServices.WorkingDatabase = doc?.Database;
            DocumentBecameCurrent?.Invoke(this, new DocumentCollectionEventArgs(doc));
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(doc));
        }

        public void Close(Document doc)
        {
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            _docs.Remove(doc);
            if (MdiActiveDocument == doc) { MdiActiveDocument = _docs.LastOrDefault(); HostApplicationServices.WorkingDatabase = MdiActiveDocument?.Database; }
        }

        public IEnumerator GetEnumerator() => _docs.ToList().GetEnumerator();
    }

    /// <summary>The main window's title (the host sets it to the drawing's path).</summary>
    public partial class MainWindowInfo
    {
        public string Text { get; set; } = "";
    }

    public static partial class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        private static readonly Dictionary<string, object> _vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["TRUSTEDPATHS"] = "", ["CMDECHO"] = (short)1, ["FILEDIA"] = (short)1, ["OSMODE"] = (short)0,
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static MainWindowInfo MainWindow { get; } = new MainWindowInfo();
        public static Version Version { get; } = new Version(25, 0);
        public static event EventHandler Idle;
        public static event SystemVariableChangedEventHandler SystemVariableChanged;

        /// <summary>Drawing variables come from the active drawing; the rest from the session table.</summary>
        public static object GetSystemVariable(string name)
        {
            var db = DocumentManager.MdiActiveDocument?.Database;
            switch (name.ToUpperInvariant())
            {
                case "INSUNITS": return (short)(db?.Insunits ?? UnitsValue.Millimeters);
                case "CLAYER": return (db?.Clayer.GetObject(OpenMode.ForRead) as LayerTableRecord)?.Name ?? "0";
                case "DWGNAME": return System.IO.Path.GetFileName(db?.Filename ?? "Drawing1.dwg");
                case "DWGPREFIX": return System.IO.Path.GetDirectoryName(db?.Filename ?? "") + System.IO.Path.DirectorySeparatorChar;
                case "LUNITS": return (short)(db?.Lunits ?? 2);
                case "TEXTSIZE": return db?.Textsize ?? 2.5;
            }
            if (_vars.TryGetValue(name, out var v)) return v;
            throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput, "eInvalidInput");
        }

        public static void SetSystemVariable(string name, object value)
        {
            var db = DocumentManager.MdiActiveDocument?.Database;
            switch (name.ToUpperInvariant())
            {
                case "INSUNITS": if (db != null) db.Insunits = (UnitsValue)Convert.ToInt32(value); break;
                case "CLAYER":
                    if (db != null) db.Clayer = ((LayerTable)db.LayerTableId.GetObject(OpenMode.ForRead))[value.ToString()];
                    break;
                // Any unknown name is stored here without complaint. AutoCAD throws for a name
                // that is not a system variable.
                default: _vars[name] = value; break;
            }
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name.ToUpperInvariant(), true));
        }

        /// <summary>The host calls this when it is idle.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}
