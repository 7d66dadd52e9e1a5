using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Brimeto.AuthAPI
{
    /// <summary>
    /// Owns the plug-in's own NLog factory (not NLog's global LogManager, which other plug-ins
    /// loaded in the same AutoCAD may configure), so loggers handed out before SetupLogger start
    /// writing once it has run.
    /// </summary>
    public class CMLLoggerManager
    {
        // Starts with an empty configuration, so loggers discard until SetupLogger and NLog does
        // not look for config files next to the host program.
        static readonly LogFactory factory = NewFactory();

        public static CMLLoggerManager Instance { get; } = new CMLLoggerManager();

        /// <summary>Full path of the log file written since SetupLogger; null before.</summary>
        internal static string LogFile { get; private set; }

        CMLLoggerManager() { }

        static LogFactory NewFactory()
        {
            var created = new LogFactory();
            created.Configuration = new LoggingConfiguration(created);
            return created;
        }

        /// <summary>
        /// Writes the log to %LOCALAPPDATA%/Brimeto/&lt;appName&gt;/&lt;appName&gt;.log, creating
        /// the folder.
        /// </summary>
        public static void SetupLogger(string appName)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brimeto", appName);
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, appName + ".log");
            var target = new FileTarget("file")
            {
                FileName = file,
                Layout = "${longdate}|${level:uppercase=true}|${threadid}|${logger}|${message}${onexception:inner=|${exception:format=tostring}}",
                ArchiveAboveSize = 5 * 1024 * 1024,
                MaxArchiveFiles = 3,
                KeepFileOpen = false
            };
            var config = new LoggingConfiguration(factory);
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, target);
            factory.Configuration = config;
            LogFile = file;
            factory.GetLogger(typeof(CMLLoggerManager).FullName).Info("Log started for {0}", appName);
        }

        /// <summary>Flushes and closes the log (from the plug-in's Terminate).</summary>
        public void Shutdown()
        {
            try
            {
                factory.Flush(TimeSpan.FromSeconds(5));
            }
            finally
            {
                factory.Configuration = new LoggingConfiguration(factory);
                LogFile = null;
            }
        }

        /// <summary>
        /// Factory for <c>Lazy&lt;Logger&gt;</c> fields: names the logger after the first type on
        /// the stack outside this class, Lazy and System, i.e. the class that reads its own field.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Logger ClassLogger()
        {
            return factory.GetLogger(CallerTypeName(new StackTrace(1, false)));
        }

        /// <summary>A logger by name from the same factory.</summary>
        internal static Logger GetLogger(string name) => factory.GetLogger(name);

        static string CallerTypeName(StackTrace trace)
        {
            foreach (StackFrame frame in trace.GetFrames() ?? new StackFrame[0])
            {
                Type type = frame.GetMethod()?.DeclaringType;
                if (type == null || type == typeof(CMLLoggerManager))
                    continue;
                string ns = type.Namespace ?? "";
                if (ns == "System" || ns.StartsWith("System.", StringComparison.Ordinal) || ns.StartsWith("Microsoft.", StringComparison.Ordinal))
                    continue;
                // Lambdas, iterators and async methods live in compiler-generated nested types.
                while (type.DeclaringType != null && (type.Name.StartsWith("<", StringComparison.Ordinal) || type.IsDefined(typeof(CompilerGeneratedAttribute), false)))
                    type = type.DeclaringType;
                return type.FullName;
            }
            return typeof(CMLLoggerManager).Namespace;
        }
    }
}
