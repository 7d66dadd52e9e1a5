/*
 * Defines the modal "refman" AutoCAD command, which shows the main window as a dialog over a new
 * DataEntry view model. Around the dialog it attaches the assembly-resolve callback and an
 * unhandled-exception handler to the current AppDomain, then detaches both. Exceptions caught from
 * the window, and unhandled ones, go to the reporter dialog before the hooks are removed.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows;

using ACApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;


using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Brimeto.AuthAPI;

namespace Brimeto.RefMan.AutoCAD
{
    public static class Commands
    {
        static CultureInfo _Culture = CultureInfo.GetCultureInfo("es");

        [CommandMethod("refman", "refman", "refman", CommandFlags.Modal)]
        public static void RefmanCommand()
        {
            StartCmd();
            try
            {
                var refManWindow = new View.MainWindow()
                {
                    DataContext = new ModelView.DataEntry()
                };

                // ShowDialog blocks until the window closes, so EndCmd runs only after the user is
                // done with it.
                refManWindow.ShowDialog();
            }
            catch (System.Exception ex)
            { ProcessException(ex); }
            // EndCmd sits after the catch, so it also runs when the window threw and the exception
            // was reported.
            EndCmd();
        }

        static void StartCmd()
        {
            // StartCmd and EndCmd must pair up; each call adds exactly one subscription per event,
            // and EndCmd removes one.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(App.ResolveAssembly);
            AppDomain.CurrentDomain.UnhandledException += UnhandledException;
        }

        static void EndCmd()
        {
            AppDomain.CurrentDomain.UnhandledException -= UnhandledException;
            AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(App.ResolveAssembly);
        }


        static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ProcessException((System.Exception)e.ExceptionObject);
            // Detaches both hooks here; a later EndCmd call from RefmanCommand then removes
            // handlers that are no longer attached, which does nothing.
            EndCmd();
        }

        static void UnhandledThreadException(object sender, ThreadExceptionEventArgs e)
        {
            ProcessException(e.Exception);
            EndCmd();
        }
        /// <summary>
        /// Overload for WPF dispatcher exceptions, with the same report-then-detach steps.
        /// </summary>
        static void UnhandledThreadException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            ProcessException(e.Exception);
            EndCmd();
        }

        static void ProcessException(System.Exception ex)
        {
            AuthAPI.View.ReporterDialog.ReportException(ex, null);
        }


    }
}
