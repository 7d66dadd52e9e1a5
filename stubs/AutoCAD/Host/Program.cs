// Host program standing in for AutoCAD: it loads a plug-in and plays AutoCAD's part, no more.
// It creates the plug-in's IExtensionApplication classes and calls Initialize, raises Idle before
// and after creating the ribbon and before and after opening a document (an empty database), runs
// what the plug-in sent with SendStringToExecute and the commands named on its command line, then
// calls Terminate. It prints each step, and each error with its exception's type and message.
//
// Usage: mono AcadHost.exe <plugin.dll> [command ...] [-- args for the plug-in]
// What follows "--" is left for the plug-in (Environment.GetCommandLineArgs()), as in AutoCAD.
// Exit code: 0 when no step failed, 1 when one did, 2 when the plug-in could not be loaded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;

using ACApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace AcadHost
{
    static class Program
    {
        static int _errors;

        [STAThread]
        static int Main(string[] args)
        {
            int separator = Array.IndexOf(args, "--");
            string[] hostArgs = separator < 0 ? args : args.Take(separator).ToArray();
            if (hostArgs.Length == 0 || hostArgs[0] == "-h" || hostArgs[0] == "--help")
            {
                Console.WriteLine("Usage: mono AcadHost.exe <plugin.dll> [command ...] [-- args for the plug-in]");
                return 2;
            }
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
                Say("error: unhandled exception, the process ends: " + Describe(e.ExceptionObject as Exception));

            int exitCode = Run(Path.GetFullPath(hostArgs[0]), hostArgs.Skip(1).ToArray());
            Console.Out.Flush();
            // Threads the plug-in left running do not keep the host alive.
            Environment.Exit(exitCode);
            return exitCode;
        }

        static int Run(string pluginPath, string[] commands)
        {
            Assembly plugin;
            try
            {
                plugin = Assembly.LoadFrom(pluginPath);
            }
            catch (Exception ex)
            {
                Say("error: loading the plug-in " + pluginPath + ": " + Describe(ex));
                return 2;
            }
            Say("loaded plug-in " + plugin.GetName().Name + " from " + pluginPath);
            Type[] types = LoadableTypes(plugin);

            List<IExtensionApplication> applications = new List<IExtensionApplication>();
            foreach (Type type in types.Where(IsExtensionApplication))
            {
                Step("Initialize " + type.FullName, () =>
                {
                    IExtensionApplication application = (IExtensionApplication)Activator.CreateInstance(type);
                    applications.Add(application);
                    application.Initialize();
                });
            }
            if (applications.Count == 0)
                Say("no IExtensionApplication class in the plug-in");

            int idle = 0;
            RaiseIdle(ref idle, 1, "no ribbon, no document");
            ComponentManager.Ribbon = new RibbonControl();
            Say("ribbon created");
            RaiseIdle(ref idle, 2, "no document");
            Document document = new Document(new Database(false, true));
            ACApp.DocumentManager.MdiActiveDocument = document;
            Say("document opened and active (empty database)");
            RaiseIdle(ref idle, 2, "document active");

            RunSentCommands(document, types);
            foreach (string command in commands)
            {
                RunCommand(command, "from the command line", types);
                RunSentCommands(document, types);
            }

            foreach (IExtensionApplication application in applications)
                Step("Terminate " + application.GetType().FullName, application.Terminate);

            Say(_errors == 0 ? "done, no errors" : "done, " + _errors + " error(s)");
            return _errors == 0 ? 0 : 1;
        }

        static void RaiseIdle(ref int idle, int times, string state)
        {
            for (int i = 0; i < times; i++)
            {
                idle++;
                Document document = ACApp.DocumentManager.MdiActiveDocument;
                int pending = document == null ? 0 : document.PendingCommands.Count;
                Step("Idle " + idle + " (" + state + ")", ACApp.RaiseIdle);
                Say("after Idle " + idle + ", ribbon: " + DescribeRibbon());
                if (document != null && document.PendingCommands.Count > pending)
                    Say("command(s) sent during Idle " + idle + ": "
                        + string.Join(", ", document.PendingCommands.Skip(pending).Select(Quote)));
            }
        }

        static void RunSentCommands(Document document, Type[] types)
        {
            while (document.PendingCommands.Count > 0)
                RunCommand(document.PendingCommands.Dequeue(), "sent by the plug-in", types);
        }

        static void RunCommand(string text, string origin, Type[] types)
        {
            // The command's name is the first word; AutoCAD's "_" and "." prefixes are dropped.
            string[] words = text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            string name = words.Length == 0 ? "" : words[0].TrimStart('_', '.', '\'');
            if (words.Length > 1)
                Say("input after the command name is ignored: " + Quote(text));

            MethodInfo method = FindCommand(name, types);
            if (method == null)
            {
                Say("error: unknown command " + Quote(text) + " (" + origin + ")");
                _errors++;
                return;
            }
            Step("command " + name + " (" + origin + ", " + method.DeclaringType.FullName + "." + method.Name + ")",
                () => method.Invoke(null, null));
        }

        static MethodInfo FindCommand(string name, Type[] types)
        {
            foreach (Type type in types)
            {
                MethodInfo[] methods;
                try
                {
                    methods = type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
                }
                catch (Exception)
                {
                    continue;
                }
                foreach (MethodInfo method in methods)
                {
                    if (method.GetParameters().Length != 0)
                        continue;
                    foreach (CommandMethodAttribute attribute in method.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                    {
                        if (string.Equals(attribute.GlobalName, name, StringComparison.OrdinalIgnoreCase))
                            return method;
                    }
                }
            }
            return null;
        }

        /// <summary>Runs one call into the plug-in, as AutoCAD would on its main (STA) thread, and
        /// prints what it did; an error is printed and the host goes on.</summary>
        static void Step(string what, ThreadStart action)
        {
            Say(what);
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Say("error: " + what + ": " + Describe(ex));
                _errors++;
            }
        }

        static bool IsExtensionApplication(Type type)
        {
            try
            {
                return type.IsClass && !type.IsAbstract && typeof(IExtensionApplication).IsAssignableFrom(type)
                    && type.GetConstructor(Type.EmptyTypes) != null;
            }
            catch (Exception)
            {
                // Mono: a type whose fields are of a type it cannot load (WPF) fails here; skip it.
                return false;
            }
        }

        static Type[] LoadableTypes(Assembly plugin)
        {
            try
            {
                return plugin.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Expected under Mono for the types built on WPF, which Mono does not have.
                Type[] loaded = ex.Types.Where(t => t != null).ToArray();
                Exception first = ex.LoaderExceptions.FirstOrDefault(e => e != null);
                Say("note: " + (ex.Types.Length - loaded.Length) + " of the plug-in's types could not be loaded"
                    + (first == null ? "" : " (first: " + Describe(first) + ")"));
                return loaded;
            }
        }

        static string DescribeRibbon()
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            if (ribbon == null)
                return "no ribbon";
            return Count(ribbon.Tabs.Count, "tab") + ribbon.Tabs.Select(tab =>
                " [" + tab.Title + ": " + Count(tab.Panels.Count, "panel") + tab.Panels.Select(panel =>
                    " [" + (panel.Source == null ? "(no source)" : panel.Source.Title + ": " + Count(panel.Source.Items.Count, "item")
                    + string.Concat(panel.Source.Items.Select(item => " [" + DescribeItem(item) + "]"))) + "]")
                    .Aggregate("", string.Concat) + "]")
                .Aggregate("", string.Concat);
        }

        static string DescribeItem(RibbonItem item)
        {
            RibbonButton button = item as RibbonButton;
            string text = item.GetType().Name + " " + Quote(item.Text) + " " + item.Size;
            if (button != null)
                text += (button.Image != null || button.LargeImage != null ? ", image" : ", no image")
                    + (button.CommandHandler == null ? ", no handler" : ", runs " + button.CommandHandler.GetType().Name);
            return text;
        }

        static string Count(int count, string what)
        {
            return count + " " + what + (count == 1 ? "" : "s");
        }

        /// <summary>The exception's type and message, TargetInvocationException unwrapped, with
        /// its inner exceptions.</summary>
        static string Describe(Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null)
                ex = ex.InnerException;
            if (ex == null)
                return "(no exception)";
            string text = ex.GetType().FullName + ": " + ex.Message;
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                text += " (inner: " + inner.GetType().FullName + ": " + inner.Message + ")";
            return text;
        }

        static string Quote(string text)
        {
            return text == null ? "null" : "\"" + text.Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
        }

        static void Say(string line)
        {
            Console.WriteLine("[AcadHost] " + line);
        }
    }
}
