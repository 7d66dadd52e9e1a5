using System;
using System.IO;
using System.Linq;
using Brimeto.RefMan.Model;
using Brimeto.RefMan.ModelView;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brimeto.RefMan.Tests
{
    /// <summary>
    /// Drawings in the AutoCAD stand-in's JSON format, in a fresh folder per test, and the steps
    /// a user takes in the window, run through DataEntry on one thread.
    /// </summary>
    internal static class Drawings
    {
        public static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "refman-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Write(string dir, string name, object drawing)
        {
            var path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(drawing));
            return path;
        }

        public static JObject Read(string path) => JObject.Parse(File.ReadAllText(path));

        public static JObject Layer(JObject dwg, string name) =>
            dwg["Layers"].Cast<JObject>().FirstOrDefault(l => string.Equals((string)l["Name"], name, StringComparison.OrdinalIgnoreCase));

        public static JObject Block(JObject dwg, string name) =>
            dwg["Blocks"].Cast<JObject>().FirstOrDefault(b => string.Equals((string)b["Name"], name, StringComparison.OrdinalIgnoreCase));

        /// <summary>A window's view model with the given drawings added and read.</summary>
        public static DataEntry Open(params string[] files)
        {
            DataEntry entry = null;
            OneThread.Run(() =>
            {
                entry = new DataEntry();
                entry.Model.AddFiles(files);
            });
            return entry;
        }

        /// <summary>
        /// What Model.ProcessRefManOperation does once the licence allows it (the licence-server
        /// stand-in always refuses, so a test starts here): the same operations on every drawing.
        /// </summary>
        public static void Run(DataEntry entry, RefManOperation operation)
        {
            var model = entry.Model;
            OneThread.Run(() =>
            {
                model.SelectedOperation = operation;
                foreach (var read in model.ProcessQueue.DoneQueue.Where(p => p.Operations == CadFileOperations.Read).ToList())
                    model.ProcessQueue.DoneQueue.Remove(read);
                var operations = (operation == RefManOperation.Bind ? CadFileOperations.BindXrefs : CadFileOperations.RenameXrefs)
                    | CadFileOperations.DeleteXrefs | CadFileOperations.Write;
                if (model.Cfg.PurgeFiles)
                    operations |= CadFileOperations.Purge;
                model.SelectedOperation = RefManOperation.Waiting;
                foreach (var file in model.FilesToEdit.ToList())
                    model.ProcessQueue.ToDoQueue.Add(new CadFileProcess(file, operations, model.Cfg));
            });
        }

        public static CadFileProcess Done(DataEntry entry, string path) =>
            entry.Model.ProcessQueue.DoneQueue.Last(p => p.CadFileEntry.PathName == path);
    }
}
