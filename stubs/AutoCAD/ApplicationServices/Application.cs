// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.ApplicationServices.Core.Application): the
// application's Idle event and its document manager. RaiseIdle is host-facing: the host program
// or a test calls it where AutoCAD would raise Idle.
using System;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        static readonly DocumentCollection _documentManager = new DocumentCollection();

        /// <summary>Raised when the host has nothing to do (AutoCAD raises it repeatedly).</summary>
        public static event EventHandler Idle;

        public static DocumentCollection DocumentManager
        {
            get { return _documentManager; }
        }

        /// <summary>Host-facing: raises Idle once, as AutoCAD does when it is idle.</summary>
        public static void RaiseIdle()
        {
            EventHandler handler = Idle;
            if (handler != null)
                handler(null, EventArgs.Empty);
        }
    }
}
