// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.ApplicationServices.DocumentCollection): only
// the active document. Its setter (settable in AutoCAD too) is how the host program or a test
// makes a document active; null means no document is open.
namespace Autodesk.AutoCAD.ApplicationServices
{
    public class DocumentCollection
    {
        internal DocumentCollection()
        {
        }

        public Document MdiActiveDocument { get; set; }
    }
}
