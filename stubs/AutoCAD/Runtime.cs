// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Runtime): the extension-application
// contract, command attributes, RX classes and the API's exception type.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [Flags]
    public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, NoHistory = 8, Session = 0x200000 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed partial class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(globalName) { Flags = flags; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed partial class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    public enum ErrorStatus { OK = 0, NullExtents, InvalidInput, NotApplicable, KeyNotFound, WasErased, NotOpenForWrite, DuplicateKey, InvalidLayer, GeneralModelingFailure, OnLockedLayer }

    public partial class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    public partial class RXObject : IDisposable
    {
        public virtual void Dispose() { IsDisposed = true; }
        public bool IsDisposed { get; private set; }
    }

    public partial class RXClass
    {
        private RXClass(Type t) { Type = t; }
        internal Type Type { get; }
        public string DxfName => Autodesk.AutoCAD.EditorInput.Editor.DxfNameOf(Type);
        public static RXClass GetClass(Type t) => new RXClass(t);
        public override bool Equals(object o) => o is RXClass c && c.Type == Type;
        public override int GetHashCode() => Type.GetHashCode();
    }
}
