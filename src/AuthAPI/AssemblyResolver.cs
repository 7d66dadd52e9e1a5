using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Brimeto.AuthAPI
{
    public static class AssemblyResolver
    {
        /// <summary>
        /// For an AssemblyResolve handler: loads the assembly that the runtime could not find from
        /// the plug-in's own folder (where this assembly is), and with searchSubfolders also from
        /// the folders below it. Returns null when there is no such file.
        /// </summary>
        public static Assembly ResolveBrimetoAssembly(ResolveEventArgs args, bool searchSubfolders)
        {
            string name = new AssemblyName(args.Name).Name;
            string folder = Path.GetDirectoryName(typeof(AssemblyResolver).Assembly.Location);
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return null;
            SearchOption option = searchSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // Nearest first; a file is taken only when the assembly in it has the name asked for.
            string path = new[] { ".dll", ".exe" }
                .SelectMany(ext => Directory.EnumerateFiles(folder, name + ext, option))
                .OrderBy(p => p.Length)
                .FirstOrDefault(p => HasName(p, name));
            if (path == null)
                return null;
            try
            {
                return Assembly.LoadFrom(path);
            }
            catch (Exception ex) when (ex is IOException || ex is BadImageFormatException || ex is UnauthorizedAccessException)
            {
                CMLLoggerManager.GetLogger(typeof(AssemblyResolver).FullName).Warn(ex, "Could not load {0}", path);
                return null;
            }
        }

        static bool HasName(string path, string name)
        {
            try
            {
                return string.Equals(AssemblyName.GetAssemblyName(path).Name, name, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is IOException || ex is BadImageFormatException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return false;
            }
        }
    }
}
