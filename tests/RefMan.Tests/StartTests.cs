/*
 * Tests start-up in the host: initialising App and raising idle events sets up the log and, once a
 * ribbon and an active document exist, adds one tab with one panel and one button. Also checks
 * that the licence check ends refused both with the local services address and with none, leaving
 * operations off, and that assemblies are resolved from the plugin's own folder.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Windows;
using Brimeto.RefMan.AutoCAD;
using Brimeto.RefMan.Model;
using Xunit;
using ACApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Brimeto.RefMan.Tests
{
    public class StartTests
    {
        [Fact]
        public void AutoCADStartSetsUpLoggingAndOneRibbonButton()
        {
            var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brimeto", "RefMan", "RefMan.log");
            var app = new App();
            app.Initialize();
            // Idle is raised before the ribbon exists, after it and after a document is active;
            // five idle events still give one tab, one panel and one button.
            ACApp.RaiseIdle();
            ComponentManager.Ribbon = new RibbonControl();
            ACApp.RaiseIdle();
            ACApp.RaiseIdle();
            var document = new Document(new Database(false, true));
            ACApp.DocumentManager.MdiActiveDocument = document;
            ACApp.RaiseIdle();
            ACApp.RaiseIdle();
            app.Terminate();

            var tab = Assert.Single(ComponentManager.Ribbon.Tabs);
            Assert.Equal("Brimeto", tab.Title);
            var panel = Assert.Single(tab.Panels);
            Assert.Equal("Modificar", panel.Source.Title);
            var button = Assert.IsType<RibbonButton>(Assert.Single(panel.Source.Items));
            Assert.Equal("RefMan", button.Text);
            // The button's command handler is a type nested in App.
            Assert.Equal(typeof(App), button.CommandHandler.GetType().DeclaringType);
            // The test runner was not started with "-- RefMan", so nothing starts by itself.
            Assert.Empty(document.PendingCommands);
            Assert.Contains("Log started for RefMan", File.ReadAllText(log));
        }

        [Fact]
        public void LicenceServerRefusalLeavesOperationsOff()
        {
            // Both a services address and an unset variable must end in the same refusal.
            foreach (var url in new[] { Services.Url, null })
            {
                Environment.SetEnvironmentVariable("BRIMETO_SERVICES_URL", url);
                var entry = Drawings.Open();
                Assert.Equal(RefManStatus.Authorising, entry.Status);
                entry.AppInfo.CheckLicense();

                Assert.True(entry.AppInfo.LicenseChecked);
                Assert.False(entry.AppInfo.LeaseState.MayUse);
                Assert.Equal(RefManStatus.NotAuthorised, entry.Status);
                Assert.False(entry.OperationsAvailable);
                Assert.False(entry.ProcessRefManOperation.CanExecute(null));
                // Executing even though CanExecute is false leaves the operation on AddFiles and
                // queues nothing.
                entry.ProcessRefManOperation.Execute(null);
                Assert.Equal(RefManOperation.AddFiles, entry.Model.SelectedOperation);
                Assert.Empty(entry.Model.ProcessQueue.ToDoQueue);
            }
        }

        [Fact]
        public void RefmanCommandResolvesAssembliesFromThePluginFolder()
        {
            // A name available in the plugin folder resolves to an assembly loaded from App's
            // folder; an unknown name gives null instead of an exception.
            var found = App.ResolveAssembly(null, new ResolveEventArgs("Newtonsoft.Json, Version=13.0.0.0, Culture=neutral, PublicKeyToken=30ad4fe6b2a6aeed"));
            Assert.Equal(Path.GetDirectoryName(typeof(App).Assembly.Location), Path.GetDirectoryName(found.Location));
            Assert.Null(App.ResolveAssembly(null, new ResolveEventArgs("Brimeto.NotHere")));
        }
    }
}
