/*
 * Tests that adding drawings reads each one on the calling thread, leaves one done process per
 * queued name with a status chosen by how the read went, and builds the reference lists that the
 * operation screens show. A retried failed read updates the same process object and extends the
 * lists. The second test checks that names like plan.txt or notes are not queued and the window
 * stays on adding files.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brimeto.RefMan.Model;
using Xunit;
using Status = Brimeto.RefMan.Model.CadFileProcess.OperationStatus;

namespace Brimeto.RefMan.Tests
{
    public class ReadJobTests
    {
        [Fact]
        public void AddedDrawingsAreReadAndTheirReferencesListed()
        {
            var dir = Drawings.NewFolder();
            // site.dwg is a readable drawing, so references to it count as found; logo.png only
            // has to exist so that the image reference resolves.
            Drawings.Write(dir, "site.dwg", new { Layers = new[] { new { Name = "WALLS" } } });
            File.WriteAllText(Path.Combine(dir, "logo.png"), "png");
            // a.dwg points at site.dwg through a block with an insert, and at logo.png as an
            // image.
            var a = Drawings.Write(dir, "a.dwg", new
            {
                Blocks = new[] { new { Name = "site", Path = "site.dwg" } },
                Inserts = new[] { new { Block = "site", Layer = "0" } },
                Images = new Dictionary<string, object> { ["logo"] = new { Source = "logo.png" } },
            });
            // The upper-case extension must still be accepted, and the "./site.dwg" path gives a
            // reference row separate from a.dwg's "site.dwg".
            var b = Drawings.Write(dir, "b.DWG", new { Blocks = new[] { new { Name = "site", Path = "./site.dwg" } } });
            // The old folder does not exist, so this reference is listed but not found.
            var c = Drawings.Write(dir, "c.dwg", new { Blocks = new[] { new { Name = "gone", Path = "old/gone.dwg" } } });
            var text = Path.Combine(dir, "notes.txt");
            File.WriteAllText(text, "not a drawing");
            // notes.dwg has the drawing extension but its content does not parse, which gives the
            // unreadable status; missing.dwg is only written before the retry.
            var notADrawing = Path.Combine(dir, "notes.dwg");
            File.WriteAllText(notADrawing, "not a drawing");
            var missing = Path.Combine(dir, "missing.dwg");

            var seen = new List<string>();
            var entry = Drawings.Open();
            Assert.Equal("Visible", entry.AddFilesScreenVisibility);
            // CurrentOperation is recorded on every change, so the reading label is caught even
            // though the queue ends on the waiting label.
            entry.ProcessQueue.PropertyChanged += (s, e) => seen.Add(entry.ProcessQueue.CurrentOperation);
            OneThread.Run(() => entry.Model.AddFiles(new[] { a, b, c, text, missing, notADrawing, a }));

            var done = entry.Model.ProcessQueue.DoneQueue;
            // Seven names go in: notes.txt is dropped and the second a is read again, so a, b, c,
            // missing, notes.dwg and a give six processes.
            Assert.Equal(6, done.Count);
            Assert.DoesNotContain(done, p => p.CadFileEntry.PathName == text);
            Assert.Equal(Status.Success, Drawings.Done(entry, b).Result);
            Assert.Equal(Status.Success, Drawings.Done(entry, c).Result);
            var absent = Drawings.Done(entry, missing);
            Assert.Equal(Status.DwgDoesNotExist, absent.Result);
            Assert.IsType<FileNotFoundException>(absent.Exception);
            var unreadable = Drawings.Done(entry, notADrawing);
            Assert.Equal(Status.DwgIsNotReadable, unreadable.Result);
            Assert.True(unreadable.MaySendReport);
            // Only drawings that were read successfully are listed, once each in first-seen order,
            // so the failed two and the repeated a add nothing.
            Assert.Equal(new[] { a, b, c }, entry.Model.FilesToEdit.Select(f => f.PathName));

            // One entry per folder and path ("site.dwg" and "./site.dwg" differ), one per file name.
            var xrefs = entry.Model.XrefEntries;
            // The four rows are logo.png, site.dwg, ./site.dwg and old/gone.dwg; the simple list
            // merges them by file name into three.
            Assert.Equal(4, xrefs.Count);
            Assert.Equal(new[] { "logo.png", "site.dwg", "gone.dwg" }, entry.Model.XrefEntriesSimple.Select(x => x.FileName));
            var gone = xrefs.Single(x => x.FileName == "gone.dwg");
            Assert.Equal("old", gone.DirectoryName);
            Assert.Equal("old/gone.dwg", gone.NewPathName);
            Assert.False(gone.Found);
            Assert.True(xrefs.Single(x => x.PathName == "site.dwg").Found);
            Assert.True(xrefs.Single(x => x.FileName == "logo.png").Found);

            Assert.Equal(RefManOperation.None, entry.Model.SelectedOperation);
            Assert.Equal("Visible", entry.SelectOperationScreenVisibility);
            Assert.Contains("Leyendo", seen);
            Assert.Equal("Esperando", entry.ProcessQueue.CurrentOperation);
            Assert.Equal(6, entry.ProcessQueue.ProcessesFinished);
            Assert.Equal(0, entry.ProcessQueue.ProcessesPending);
            Assert.Equal(6, entry.ProcessQueue.TotalProcesses);

            // Choosing one operation screen hides the other, so only one is visible at a time.
            entry.SelectBindButtonCommand.Execute(null);
            Assert.Equal("Visible", entry.BindOperationScreenVisibility);
            entry.SelectRenameButtonCommand.Execute(null);
            Assert.Equal("Visible", entry.RenameOperationScreenVisibility);
            Assert.Equal("Collapsed", entry.BindOperationScreenVisibility);

            // A failed read, retried once the drawing is there, lists the drawing and its references.
            Drawings.Write(dir, "missing.dwg", new { Blocks = new[] { new { Name = "later", Path = "later.dwg" } } });
            // Running the retry on one thread rereads the same process, and the drawing and its
            // reference are appended to the existing collections.
            OneThread.Run(() => entry.RetryCadFileProcess.Execute(absent));
            Assert.Equal(Status.Success, absent.Result);
            Assert.Equal(new[] { a, b, c, missing }, entry.Model.FilesToEdit.Select(f => f.PathName));
            Assert.Contains(xrefs, x => x.FileName == "later.dwg");
        }

        [Fact]
        public void OnlyDrawingsAreQueuedAndTheScreenStaysWhenNoneIs()
        {
            // No drawing is queued, so the operation does not move on from AddFiles.
            var entry = Drawings.Open("plan.txt", "notes");
            Assert.Empty(entry.Model.ProcessQueue.DoneQueue);
            Assert.Equal(RefManOperation.AddFiles, entry.Model.SelectedOperation);
        }
    }
}
