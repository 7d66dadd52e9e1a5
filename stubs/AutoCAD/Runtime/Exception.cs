// Stand-in for AutoCAD's .NET API (not available here): Autodesk.AutoCAD.Runtime.Exception, the
// exception every database call throws, carrying an ErrorStatus.
namespace Autodesk.AutoCAD.Runtime;

public enum ErrorStatus
{
    OK = 0,
    NotApplicable,
    InvalidInput,
    NullObjectId,
    WrongDatabase,
    WrongObjectType,
    WasErased,
    NotOpenForWrite,
    KeyNotFound,
    DuplicateKey,
    DuplicateRecordName,
    OnLockedLayer,
    CannotBeErasedByCaller,
    FileNotFound,
    FileAccessErr,
    FilerError,
    BadDwgFile,
    InvalidDwgVersion,
}

public class Exception : System.Exception
{
    public Exception(ErrorStatus errorStatus) : this(errorStatus, null) { }

    public Exception(ErrorStatus errorStatus, string message)
        : base(message == null ? "e" + errorStatus : "e" + errorStatus + ": " + message)
    {
        ErrorStatus = errorStatus;
    }

    public ErrorStatus ErrorStatus { get; private set; }
}
