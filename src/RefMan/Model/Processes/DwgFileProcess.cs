/*
 * Base for the per-drawing processes. ProcessDb runs the subclass's _ProcessDb on the thread that
 * created the instance, invoking it synchronously through the Dispatcher when it is called from
 * another thread, and then passes on its integer result.
 */
using System.Windows.Threading;

namespace Brimeto.RefMan.Model.Processes
{
    using Autodesk.AutoCAD.DatabaseServices;

    internal abstract class DwgFileProcess : DispatcherObject
    {
        public delegate int ProcessDbDelegate();

        protected abstract int _ProcessDb(Database acDb, CadFileEntry CadFileEntry, CadFileProcessCfg cfg);

        public int ProcessDb(Database acDb, CadFileEntry CadFileEntry, CadFileProcessCfg cfg)
        {
            if (!Dispatcher.CheckAccess())
            {
                // Invoke blocks until _ProcessDb has finished on the owning thread, so the caller
                // still gets its result.
                return (int)Dispatcher.Invoke(DispatcherPriority.Normal, (ProcessDbDelegate)delegate { return _ProcessDb(acDb, CadFileEntry, cfg); });
            }
            else
                return _ProcessDb(acDb, CadFileEntry, cfg);
        }
    }
}
