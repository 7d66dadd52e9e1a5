/*
 * Registers an AutoCAD extension that sets up logging when loaded and shuts the logger down when
 * unloaded. It builds its ribbon from the application Idle event. Each idle pass adds a panel and
 * a button that runs the refman command. Once a document is active, the handler unhooks itself and
 * calls the ribbon startup for "RefMan". ResolveAssembly is the assembly-resolve callback that
 * Commands attaches while a command runs.
 */
using System;
using System.Reflection;
using System.Windows.Input;
using System.Windows.Interop;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;

using ACApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Brimeto.RefMan.AutoCAD
{
    public class App : IExtensionApplication
    {
        public void Initialize()
        {
            Brimeto.AuthAPI.CMLLoggerManager.SetupLogger("RefMan");
            // Ribbon setup waits for the Idle event, and OnIdle stays subscribed until an idle
            // pass finds an active document.
            ACApp.Idle += new EventHandler(OnIdle);
        }

        public void Terminate()
        {
            Brimeto.AuthAPI.CMLLoggerManager.Instance.Shutdown();
        }

        internal static System.Reflection.Assembly ResolveAssembly(object sender, System.ResolveEventArgs args)
        {
            return AuthAPI.AssemblyResolver.ResolveBrimetoAssembly(args, false);
        }

        //Prepare the Ribbon UI
        private void OnIdle(object sender, EventArgs e)
        {
            Ribbon.BrimetoCADRibbon.Initialise();
            
            var panel = Ribbon.BrimetoCADRibbon.GetOrCreatePanel(Ribbon.Resources.LocalisedTexts.ModifyPanelTitle);
            Ribbon.BrimetoCADRibbon.GetOrCreateButton(panel, new RefManCommandHandler(), null, null, true);

            if (null != ACApp.DocumentManager.MdiActiveDocument)
            {
                // Removing a fresh delegate works because delegates compare equal by target and
                // method, so this detaches the handler added in Initialize.
                ACApp.Idle -= new EventHandler(OnIdle);
                Ribbon.BrimetoCADRibbon.StartupIfMatching("RefMan");
            }
        }

        private class RefManCommandHandler : ICommand
        {
            /// <summary>
            /// The event stores no handlers and is never raised, which is consistent with
            /// CanExecute being constant true.
            /// </summary>
            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object parameter) => true;

            public void Execute(object parameter)
            {
                Commands.RefmanCommand();
            }
        }
    }

}
