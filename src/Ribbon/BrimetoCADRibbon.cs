using System;
using System.Linq;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;

using ACApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Brimeto.Ribbon
{
    /// <summary>
    /// The Brimeto tab on AutoCAD's ribbon, shared by the Brimeto apps. Every method may be called
    /// repeatedly (App.OnIdle calls them on each Idle until a document is active): each finds what
    /// an earlier call made before adding anything.
    /// </summary>
    public static class BrimetoCADRibbon
    {
        const string TabId = "Brimeto";

        static bool _startupSent;

        /// <summary>
        /// Adds the Brimeto tab to the ribbon once. Does nothing while AutoCAD has not created its
        /// ribbon yet, so a later call adds it.
        /// </summary>
        public static void Initialise()
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            if (ribbon == null || FindTab(ribbon) != null)
                return;

            ribbon.Tabs.Add(new RibbonTab { Id = TabId, Title = Resources.LocalisedTexts.TabTitle });
        }

        /// <summary>
        /// The panel with that title on the Brimeto tab, added if missing; null while there is no
        /// tab yet (no ribbon, or Initialise not called).
        /// </summary>
        public static RibbonPanel GetOrCreatePanel(string title)
        {
            RibbonTab tab = FindTab(ComponentManager.Ribbon);
            if (tab == null)
                return null;

            RibbonPanel panel = tab.Panels.FirstOrDefault(p => p.Source != null && p.Source.Title == title);
            if (panel == null)
            {
                panel = new RibbonPanel { Source = new RibbonPanelSource { Title = title } };
                tab.Panels.Add(panel);
            }
            return panel;
        }

        /// <summary>
        /// The button in the panel whose click runs a command handler of this type, added if missing
        /// (an existing button keeps its handler). Returns null when panel is null.
        /// </summary>
        /// <param name="text">The button's text; null or blank gives the handler's name without its
        /// "CommandHandler" suffix (RefManCommandHandler: "RefMan").</param>
        /// <param name="image">The button's image; null for a button with text only.</param>
        /// <param name="large">A large button (image above the text) instead of a standard one.</param>
        public static RibbonButton GetOrCreateButton(RibbonPanel panel, ICommand handler, string text, System.Drawing.Image image, bool large)
        {
            if (panel == null || panel.Source == null)
                return null;
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));

            Type handlerType = handler.GetType();
            RibbonButton button = panel.Source.Items.OfType<RibbonButton>()
                .FirstOrDefault(b => b.CommandHandler != null && b.CommandHandler.GetType() == handlerType);
            if (button != null)
                return button;

            button = new RibbonButton
            {
                Id = TabId + "." + handlerType.FullName,
                Text = string.IsNullOrWhiteSpace(text) ? DefaultText(handlerType) : text,
                ShowText = true,
                Size = large ? RibbonItemSize.Large : RibbonItemSize.Standard,
                ShowImage = image != null,
                CommandHandler = handler,
            };
            if (large)
                button.LargeImage = image;
            else
                button.Image = image;

            panel.Source.Items.Add(button);
            return button;
        }

        /// <summary>
        /// When AutoCAD was started for this app (its name right after "--" on the command line, as
        /// the Brimeto launcher passes it, compared ignoring case), runs the app's command in the
        /// active document, once: later calls do nothing. Waits for a later call while no document
        /// is active.
        /// </summary>
        public static void StartupIfMatching(string appName)
        {
            if (_startupSent || !StartedFor(appName))
                return;

            Document document = ACApp.DocumentManager.MdiActiveDocument;
            if (document == null)
                return;

            _startupSent = true;
            document.SendStringToExecute(appName + "\n", true, false, false);
        }

        static bool StartedFor(string appName)
        {
            string[] args = Environment.GetCommandLineArgs();
            int separator = Array.IndexOf(args, "--");
            return separator >= 0 && separator + 1 < args.Length
                && string.Equals(args[separator + 1], appName, StringComparison.OrdinalIgnoreCase);
        }

        static RibbonTab FindTab(RibbonControl ribbon)
        {
            return ribbon == null ? null : ribbon.Tabs.FirstOrDefault(t => t.Id == TabId);
        }

        static string DefaultText(Type handlerType)
        {
            string name = handlerType.Name;
            const string suffix = "CommandHandler";
            if (name.Length > suffix.Length && name.EndsWith(suffix, StringComparison.Ordinal))
                name = name.Substring(0, name.Length - suffix.Length);
            return name;
        }
    }
}
