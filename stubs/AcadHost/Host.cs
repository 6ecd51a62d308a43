// Stand-in for the AutoCAD program: what AutoCAD does for a plug-in and nothing of the plug-in's
// own. Opens a drawing (or an empty one), NETLOADs plug-in assemblies, creates their extension
// application and calls Initialize, runs [CommandMethod]s typed on the input (answering editor
// prompts from the following lines), pumps Application.Idle on the main thread while plug-in work
// is queued, raises document and command events, runs text sent with SendStringToExecute, keeps
// the pick-first set, saves the drawing and calls Terminate on exit.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadHost
{
    public sealed class Host
    {
        private readonly TextReader _input;
        private readonly TextWriter _output;
        private readonly Queue<string> _queued = new Queue<string>();
        private readonly List<IExtensionApplication> _apps = new List<IExtensionApplication>();
        private readonly Dictionary<string, (MethodInfo Method, CommandFlags Flags)> _commands =
            new Dictionary<string, (MethodInfo, CommandFlags)>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();
        private readonly MainContext _context = new MainContext();
        private readonly Dictionary<Document, System.Text.StringBuilder> _typed = new Dictionary<Document, System.Text.StringBuilder>();
        private Stopwatch _typedAt = Stopwatch.StartNew();

        public Host(TextReader input, TextWriter output)
        {
            _input = input;
            _output = output;
            Editor.Output = output;
            Editor.Input = prompt => NextLine();
            SynchronizationContext.SetSynchronizationContext(_context);
        }

        /// <summary>Where SAVE without a path writes (default: the drawing's own file).</summary>
        public string SavePath { get; set; }
        public Document Document => CoreApp.DocumentManager.MdiActiveDocument;
        public IEnumerable<string> CommandNames => _commands.Keys;

        private string NextLine()
        {
            if (_queued.Count > 0) return _queued.Dequeue();
            return _input.ReadLine();
        }

        /// <summary>Opens a drawing file (JSON, see README) or an empty drawing when path is null.</summary>
        public Document Open(string path)
        {
            var db = path == null ? new Database() : DrawingFile.Load(path);
            db.Filename = path == null ? "" : Path.GetFullPath(path);
            var name = path == null ? "Drawing1.dwg" : Path.GetFileName(path);
            var doc = CoreApp.DocumentManager.Add(db, name);
            doc.Window.Text = db.Filename;
            CoreApp.MainWindow.Text = "AutoCAD - [" + (db.Filename.Length > 0 ? db.Filename : name) + "]";
            _output.WriteLine("Opened " + name + ": " + DrawingFile.Describe(db));
            return doc;
        }

        public void NetLoad(string path) => NetLoad(Assembly.LoadFrom(Path.GetFullPath(path)));

        /// <summary>NETLOAD: the named extension application (or the first one found) is created and initialized; every [CommandMethod] is registered.</summary>
        public void NetLoad(Assembly asm)
        {
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }

            foreach (var t in types)
            {
                MethodInfo[] methods;
                try { methods = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly); }
                catch { continue; }
                foreach (var m in methods)
                {
                    IEnumerable<CommandMethodAttribute> attrs;
                    try { attrs = m.GetCustomAttributes<CommandMethodAttribute>(); } catch { continue; }
                    foreach (var a in attrs) _commands[a.GlobalName] = (m, a.Flags);
                }
            }

            var named = asm.GetCustomAttributes<ExtensionApplicationAttribute>().Select(a => a.Type).FirstOrDefault();
            var appType = named ?? types.FirstOrDefault(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface);
            if (appType != null)
            {
                try
                {
                    var app = (IExtensionApplication)Activator.CreateInstance(appType);
                    _apps.Add(app);
                    app.Initialize();
                }
                catch (System.Exception ex) { _output.WriteLine("; error initializing " + appType.Name + ": " + ex.GetBaseException().Message); }
            }
            _output.WriteLine("Loaded " + asm.GetName().Name + (appType != null ? " (" + appType.Name + ")" : "") + ".");
            Pump();
        }

        /// <summary>Reads lines until the input ends or QUIT: each line is a command name or a host command.</summary>
        public void RunInputLoop()
        {
            Pump();
            string line;
            while ((line = NextLine()) != null)
            {
                if (!Execute(line)) break;
            }
            Pump(quietMs: 1000);
        }

        /// <summary>Runs one typed line; false when the line asks to quit.</summary>
        public bool Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return true;
            _output.WriteLine("Command: " + line);
            var parts = line.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            var name = parts[0].TrimStart('_', '.', '\'').ToUpperInvariant();
            var rest = parts.Length > 1 ? parts[1] : "";
            switch (name)
            {
                case "QUIT":
                case "EXIT":
                    return false;
                case "SELECT":
                    Select(rest);
                    return true;
                case "SAVE":
                case "QSAVE":
                case "SAVEAS":
                    Save(rest.Length > 0 ? rest : null);
                    return true;
                case "WAIT":
                    Pump(quietMs: (int)(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture) * 1000));
                    return true;
            }
            if (_commands.ContainsKey(name)) RunCommand(name);
            else _output.WriteLine("Unknown command \"" + name + "\".");
            return true;
        }

        /// <summary>Pick-first set: entity handles (hex), ALL, or L=layer.</summary>
        public void Select(string spec)
        {
            var doc = Document;
            var saved = Editor.Input;
            Editor.Input = prompt => spec;
            try
            {
                var writer = Editor.Output;
                Editor.Output = TextWriter.Null;
                var res = doc.Editor.GetSelection();
                Editor.Output = writer;
                var ids = res.Status == PromptStatus.OK ? res.Value.GetObjectIds() : new ObjectId[0];
                doc.Editor.SetImpliedSelection(ids);
                _output.WriteLine(ids.Length + " found");
            }
            finally { Editor.Input = saved; }
        }

        public void RunCommand(string name)
        {
            var doc = Document;
            var (method, flags) = _commands[name];
            // Without UsePickSet a command does not see the pick-first set.
            if ((flags & CommandFlags.UsePickSet) == 0) doc?.Editor.SetImpliedSelection(new ObjectId[0]);
            doc?.RaiseCommandWillStart(name);
            bool failed = false;
            try
            {
                object target = null;
                if (!method.IsStatic && !_instances.TryGetValue(method.DeclaringType, out target))
                    _instances[method.DeclaringType] = target = Activator.CreateInstance(method.DeclaringType, true);
                var result = method.Invoke(target, null);
                if (result is Task task) PumpUntil(() => task.IsCompleted);
                if (result is Task finishedTask && finishedTask.IsFaulted) throw finishedTask.Exception.GetBaseException();
            }
            catch (System.Exception ex)
            {
                failed = true;
                var inner = ex is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : ex;
                _output.WriteLine("\n; error: " + inner.GetBaseException().Message);
            }
            Pump();
            doc?.Editor.SetImpliedSelection(new ObjectId[0]);
            if (failed) doc?.RaiseCommandFailed(name); else doc?.RaiseCommandEnded(name);
            _output.WriteLine();
        }

        public void Save(string path)
        {
            var doc = Document;
            var target = path ?? SavePath ?? doc.Database.Filename;
            if (string.IsNullOrEmpty(target)) { _output.WriteLine("No file name: SAVE <path>."); return; }
            var cmd = path == null ? "QSAVE" : "SAVEAS";
            doc.RaiseCommandWillStart(cmd);
            DrawingFile.Save(doc.Database, target);
            doc.Database.RaiseSaveComplete(Path.GetFullPath(target));
            doc.Window.Text = Path.GetFullPath(target);
            doc.RaiseCommandEnded(cmd);
            _output.WriteLine("Saved " + target + ".");
            Pump();
        }

        /// <summary>Closes the drawings and calls Terminate on each extension application.</summary>
        public void Shutdown()
        {
            foreach (Document doc in CoreApp.DocumentManager) CoreApp.DocumentManager.Close(doc);
            foreach (var app in _apps)
            {
                try { app.Terminate(); }
                catch (System.Exception ex) { _output.WriteLine("; error in Terminate: " + ex.GetBaseException().Message); }
            }
            _output.Flush();
        }

        /// <summary>Runs queued main-thread work and Idle ticks until nothing has happened for quietMs.</summary>
        public void Pump(int quietMs = 300, int timeoutMs = 120000) => PumpUntil(() => false, quietMs, timeoutMs);

        private void PumpUntil(Func<bool> done, int quietMs = 300, int timeoutMs = 120000)
        {
            var total = Stopwatch.StartNew();
            var quiet = Stopwatch.StartNew();
            while (total.ElapsedMilliseconds < timeoutMs)
            {
                bool busy = _context.RunPending();
                busy |= RunSentStrings();
                try { CoreApp.RaiseIdle(); } catch (System.Exception ex) { _output.WriteLine("; error on Idle: " + ex.GetBaseException().Message); }
                if (done()) { if (!busy && !_context.HasWork) break; }
                if (busy || _context.Outstanding > 0 || _context.HasWork) quiet.Restart();
                else if (quiet.ElapsedMilliseconds >= quietMs) break;
                _context.Wait(10);
            }
        }

        /// <summary>
        /// Text sent with SendStringToExecute is typed on the command line; it may come a character at a
        /// time, so it is collected until it ends with an Enter and the sender pauses. A plug-in
        /// command then runs with the rest as its input; AutoCAD's own commands are shown as typed.
        /// </summary>
        private bool RunSentStrings()
        {
            bool any = false;
            foreach (Document doc in CoreApp.DocumentManager)
            {
                if (!_typed.TryGetValue(doc, out var buffer)) _typed[doc] = buffer = new System.Text.StringBuilder();
                bool arrived = false;
                lock (doc.PendingInput)
                    while (doc.PendingInput.Count > 0) { buffer.Append(doc.PendingInput.Dequeue()); arrived = true; }
                if (buffer.Length == 0) continue;
                any = true;
                if (arrived) { _typedAt = Stopwatch.StartNew(); continue; }
                var last = buffer[buffer.Length - 1];
                if ((last != '\n' && last != ' ') || _typedAt.ElapsedMilliseconds < 100) continue;
                var text = buffer.ToString();
                buffer.Clear();
                _output.WriteLine("Command: " + text.Replace("\n", "⏎").Replace("\r", ""));
                // Each space or newline is an Enter: the first word names the command, the rest answer its prompts.
                var tokens = text.Split(' ', '\n');
                var first = tokens[0].TrimStart('_', '.', '\'');
                if (_commands.ContainsKey(first))
                {
                    foreach (var tok in tokens.Skip(1).Take(tokens.Length - 2)) _queued.Enqueue(tok);
                    RunCommand(first);
                }
            }
            return any;
        }

        /// <summary>The main thread's synchronization context: posted continuations run in the pump; async void commands are counted until they finish.</summary>
        private sealed class MainContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            private readonly AutoResetEvent _signal = new AutoResetEvent(false);
            private int _outstanding;
            public int Outstanding => Volatile.Read(ref _outstanding);
            public bool HasWork => !_queue.IsEmpty;
            public override void Post(SendOrPostCallback d, object state) { _queue.Enqueue((d, state)); _signal.Set(); }
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override void OperationStarted() => Interlocked.Increment(ref _outstanding);
            public override void OperationCompleted() { Interlocked.Decrement(ref _outstanding); _signal.Set(); }
            public override SynchronizationContext CreateCopy() => this;
            public void Wait(int ms) => _signal.WaitOne(ms);
            public bool RunPending()
            {
                bool any = false;
                while (_queue.TryDequeue(out var item))
                {
                    any = true;
                    try { item.Item1(item.Item2); }
                    catch (System.Exception ex) { Editor.Output.WriteLine("\n; error: " + ex.GetBaseException().Message); }
                }
                return any;
            }
        }
    }
}
