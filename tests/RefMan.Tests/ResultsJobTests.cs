/*
 * Tests the results screen: the progress shown while a run goes, a status per drawing set by how
 * its file fails, retries of done and failed processes, and a start-over that reads the drawings
 * again. Each failure is set up on disk after reading and before the run, so every read succeeds
 * and the later step fails with its own status.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brimeto.RefMan.Model;
using Xunit;
using Status = Brimeto.RefMan.Model.CadFileProcess.OperationStatus;

namespace Brimeto.RefMan.Tests
{
    public class ResultsJobTests
    {
        /// <summary>
        /// Each read builds a fresh drawing with block x pointing at x.dwg and one insert of it, so
        /// deleting the reference removes something.
        /// </summary>
        private static object WithXref => new
        {
            Blocks = new[] { new { Name = "x", Path = "x.dwg" } },
            Inserts = new[] { new { Block = "x", Layer = "0" } },
        };

        [Fact]
        public void FailedDrawingIsRetriedAndTheDrawingsReadAgain()
        {
            var dir = Drawings.NewFolder();
            Drawings.Write(dir, "x.dwg", new { });
            var ok = Drawings.Write(dir, "ok.dwg", WithXref);
            var locked = Drawings.Write(dir, "locked.dwg", WithXref);
            var entry = Drawings.Open(ok, locked);
            // Both drawings point at the same x.dwg, so the simple list has one entry and marking
            // it for delete applies to both.
            entry.Model.XrefEntriesSimple.Single().Delete = true;
            // Made read-only after reading, so only the write fails.
            File.SetAttributes(locked, FileAttributes.ReadOnly);
            var seen = new List<string>();
            entry.ProcessQueue.PropertyChanged += (s, e) =>
                seen.Add($"{entry.ProcessQueue.CurrentOperation} {entry.ProcessQueue.CurrentFileName} {entry.ProcessQueue.ProcessesFinished}/{entry.ProcessQueue.TotalProcesses} {entry.WaitingScreenVisibility}");
            Drawings.Run(entry, RefManOperation.Rename);

            // Each record is operation, file, finished/total and waiting visibility; ok.dwg is
            // deleted from and then written while none of the two is finished.
            Assert.Contains("Borrando referencias en ok.dwg 0/2 Visible", seen);
            Assert.Contains("Escribiendo ok.dwg 0/2 Visible", seen);
            Assert.Equal("Visible", entry.ResultsScreenVisibility);
            Assert.Equal("Collapsed", entry.WaitingScreenVisibility);
            var done = Drawings.Done(entry, ok);
            var failed = Drawings.Done(entry, locked);
            Assert.Equal(Status.Success, done.Result);
            // A read-only drawing may be retried but is not offered for a report.
            Assert.Equal(Status.DwgIsReadOnly, failed.Result);
            Assert.True(failed.MayBeRetried);
            Assert.False(failed.MaySendReport);

            // Both retries run in one job: the succeeded process again, and a new read process for
            // the same drawing; the finished count reads 2 afterwards.
            OneThread.Run(() =>
            {
                entry.RetryCadFileProcess.Execute(done);
                entry.RetryCadFileProcess.Execute(new CadFileProcess(done.CadFileEntry, CadFileOperations.Read, entry.Model.Cfg));
            });
            Assert.Equal(2, entry.ProcessQueue.ProcessesFinished);
            Assert.Equal(Status.Success, done.Result);

            // With the attribute cleared, the retried process writes the drawing, and its insert
            // of x is gone.
            File.SetAttributes(locked, FileAttributes.Normal);
            OneThread.Run(() => entry.RetryCadFileProcess.Execute(failed));
            Assert.Equal(Status.Success, failed.Result);
            Assert.Empty(Drawings.Read(locked)["Inserts"]);

            // Starting over keeps the two drawings and rereads them; their x reference was
            // deleted, so no references are listed and only read processes remain.
            OneThread.Run(() => entry.StartOverWithFilesButtonCommand.Execute(null));
            Assert.Equal(RefManOperation.None, entry.Model.SelectedOperation);
            Assert.Equal(new[] { ok, locked }, entry.Model.FilesToEdit.Select(f => f.PathName));
            Assert.Empty(entry.Model.XrefEntries);
            Assert.All(entry.Model.ProcessQueue.DoneQueue, p => Assert.Equal(CadFileOperations.Read, p.Operations));
        }

        [Fact]
        public void EachFailureOfARunEndsWithItsOwnStatus()
        {
            var root = Drawings.NewFolder();
            // Each case gets its own folder named after it, so an obstacle such as a file in place
            // of _RefMan_bind affects one drawing only.
            string Case(string name, object drawing = null) =>
                Drawings.Write(Path.Combine(root, name), name + ".dwg", drawing ?? new { Layers = new[] { new { Name = name } } });
            var gone = Case("gone");
            var readOnly = Case("readonly");
            var open = Case("open");
            var noDir = Case("nodir");
            var noSave = Case("nosave");
            // Same obstacle as nodir plus a text style that uses a shape file present beside the
            // drawing; it is expected to end as UnknownError and may be reported.
            var unknown = Case("unknown", new { TextStyles = new[] { new { Name = "S", FileName = "s.shx", IsShapeFile = true } } });
            var entry = Drawings.Open(gone, readOnly, open, noDir, noSave, unknown);

            // The obstacles come after Open, so all six drawings were read before the bind run.
            File.Delete(gone);
            File.SetAttributes(readOnly, FileAttributes.ReadOnly);
            File.WriteAllText(Path.Combine(root, "nodir", "_RefMan_bind"), "a file where the folder goes");
            // A folder with the output drawing's name sits inside _RefMan_bind, so the folder
            // exists but the drawing cannot be saved there.
            Directory.CreateDirectory(Path.Combine(root, "nosave", "_RefMan_bind", "nosave.dwg"));
            File.WriteAllText(Path.Combine(root, "unknown", "s.shx"), "shapes");
            File.WriteAllText(Path.Combine(root, "unknown", "_RefMan_bind"), "a file where the folder goes");
            // The stream is held with no sharing for the whole run, so that drawing reports
            // DwgIsOpen.
            using (new FileStream(open, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Drawings.Run(entry, RefManOperation.Bind);

            var expected = new Dictionary<string, Status>
            {
                [gone] = Status.DwgDoesNotExist,
                [readOnly] = Status.DwgIsReadOnly,
                [open] = Status.DwgIsOpen,
                [noDir] = Status.CouldNotCreateDir,
                [noSave] = Status.CouldNotWriteDwg,
                [unknown] = Status.UnknownError,
            };
            foreach (var pair in expected)
            {
                var process = Drawings.Done(entry, pair.Key);
                Assert.Equal(pair.Value, process.Result);
                Assert.NotNull(process.Exception);
            }
            Assert.True(Drawings.Done(entry, unknown).MaySendReport);
            // A failed save must not be reported as an unreadable drawing.
            Assert.NotEqual(Status.DwgIsNotReadable, Drawings.Done(entry, noSave).Result);

            // Rename saves in place: a copy that cannot be made leaves the drawing untouched.
            var kept = Case("kept", WithXref);
            Drawings.Write(Path.Combine(root, "kept"), "x.dwg", new { });
            var before = File.ReadAllText(kept);
            entry = Drawings.Open(kept);
            entry.Model.XrefEntriesSimple.Single().Delete = true;
            // Holding the backup path open stops the copy; rename then stops before saving, so the
            // drawing is unchanged.
            using (new FileStream(Path.ChangeExtension(kept, ".RefManBak"), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                Drawings.Run(entry, RefManOperation.Rename);
            Assert.Equal(Status.CouldNotCreateBak, Drawings.Done(entry, kept).Result);
            Assert.Equal(before, File.ReadAllText(kept));
        }
    }
}
