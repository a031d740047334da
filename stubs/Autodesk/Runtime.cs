// Stand-in for the host's API (AutoCAD .NET, Autodesk.AutoCAD.Runtime): the attributes and the
// extension-application contract the host looks for when it loads a plug-in. Not Autodesk code.
namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public partial class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public partial class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type? type) { Type = type; }
        public Type? Type { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public enum ErrorStatus { OK = 0, NotApplicable, InvalidInput, KeyNotFound, DuplicateKey, WasErased, NullObjectId, NotOpenForWrite, UserBreak, InvalidIndex }

    public partial class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    /// <summary>Runtime class of an object: its managed type.</summary>
    public partial class RXClass
    {
        private RXClass(System.Type t) { Type = t; }
        public System.Type Type { get; }
        private static readonly Dictionary<string, string> _dxf = new()
        {
            ["Polyline"] = "LWPOLYLINE", ["Polyline2d"] = "POLYLINE", ["Polyline3d"] = "POLYLINE", ["DBText"] = "TEXT",
            ["BlockReference"] = "INSERT", ["CogoPoint"] = "AECC_COGO_POINT", ["Parcel"] = "AECC_PARCEL",
            ["Alignment"] = "AECC_ALIGNMENT", ["DBPoint"] = "POINT", ["AttributeReference"] = "ATTRIB",
        };
        /// <summary>
        /// Gives the name from this fixed table or else the upper-cased type name; AutoCAD reads
        /// the DXF name from the registered runtime class instead.
        /// </summary>
        public string DxfName => _dxf.TryGetValue(Type.Name, out var n) ? n : Type.Name.ToUpperInvariant();
        public static RXClass GetClass(System.Type t) => new(t);
        public override bool Equals(object? obj) => obj is RXClass c && c.Type == Type;
        public override int GetHashCode() => Type.GetHashCode();
    }

    public abstract partial class DisposableWrapper : IDisposable
    {
        /// <summary>
        /// Does nothing in this stub; in AutoCAD, disposing a wrapper releases the native object it
        /// wraps.
        /// </summary>
        public virtual void Dispose() { }
    }
}
