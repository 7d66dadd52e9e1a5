/*
 * Tests renaming: search-and-replace and the relative-path helpers change each reference's new
 * path, Drawings.Run queues rename, delete and write for every read drawing, and the saved file is
 * checked for renamed blocks, layers and images, a backup and references that resolve when it is
 * read again. A second test works out a relative path across sibling folders. A third lets the
 * dispatcher run for 2.5 seconds on the rename screen so that a reference file written after
 * opening is marked found.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using System.IO;
using System.Linq;
using Brimeto.RefMan.Model;
using Xunit;
using Status = Brimeto.RefMan.Model.CadFileProcess.OperationStatus;

namespace Brimeto.RefMan.Tests
{
    public class RenameJobTests
    {
        [Fact]
        public void RenameRepointsReferencesAndKeepsLayerOverrides()
        {
            var dir = Drawings.NewFolder();
            // The old and the new site drawings both hold WALLS with colour 3, so the host's
            // overridden values can be told apart after repointing.
            foreach (var name in new[] { "old/site.dwg", "new/site2.dwg" })
                Drawings.Write(dir, name, new { Layers = new[] { new { Name = "WALLS", Color = 3 } } });
            Drawings.Write(dir, "keep.dwg", new { Layers = new[] { new { Name = "KEPT" } } });
            Drawings.Write(dir, "other.dwg", new { });
            foreach (var name in new[] { "old/logo.png", "new/logo2.png" })
                File.WriteAllText(Path.Combine(dir, name), name);
            // site|WALLS is set to colour 1 and frozen in the host, and both properties are listed
            // as overrides that must survive the rename.
            var host = Drawings.Write(dir, "plan.dwg", new
            {
                Layers = new[] { new { Name = "site|WALLS", Color = 1, IsFrozen = true, Overrides = new[] { (int)XrefProp.Color, (int)XrefProp.Freeze } } },
                Blocks = new[] { new { Name = "site", Path = "old/site.dwg" }, new { Name = "keep", Path = "keep.dwg" }, new { Name = "other", Path = "other.dwg" } },
                Inserts = new[] { new { Block = "site", Layer = "0" }, new { Block = "keep", Layer = "0" }, new { Block = "other", Layer = "0" } },
                Images = new Dictionary<string, object> { ["logo"] = new { Source = "old/logo.png" } },
            });
            // Kept to compare with the backup that the write step leaves beside the drawing.
            var before = File.ReadAllText(host);
            var entry = Drawings.Open(host);
            var xrefs = entry.Model.XrefEntries;
            var site = xrefs.Single(x => x.FileName == "site.dwg");
            var logo = xrefs.Single(x => x.FileName == "logo.png");

            // An empty replacement leaves every path as it was (site stays old/site.dwg); with
            // "new" the text is replaced in each path, so logo becomes new/logo.png.
            entry.SearchReplaceOldText = "old";
            entry.SearchReplaceNewText = "";
            entry.SearchReplaceXrefPath.Execute(null);
            Assert.Equal("old/site.dwg", site.NewPathName);
            entry.SearchReplaceNewText = "new";
            entry.SearchReplaceXrefPath.Execute(null);
            Assert.Equal("new/logo.png", logo.NewPathName);
            // Absolute paths inside dir are made relative to the host's folder, first for one
            // entry and then for all through the command, giving new/site2.dwg and new/logo2.png,
            // both of which exist.
            site.NewPathName = Path.Combine(dir, "new", "site2.dwg");
            site.MakePathRelative();
            logo.NewPathName = Path.Combine(dir, "new", "logo2.png");
            entry.MakePathsRelative.Execute(null);
            Assert.Equal("new/site2.dwg", site.NewPathName);
            Assert.Equal("new/logo2.png", logo.NewPathName);
            Assert.True(site.Found && logo.Found);
            // other is dropped; with purge off the run is rename, delete and write.
            xrefs.Single(x => x.FileName == "other.dwg").Delete = true;
            entry.Model.Cfg.PurgeFiles = false;
            Drawings.Run(entry, RefManOperation.Rename);

            Assert.Equal(Status.Success, Drawings.Done(entry, host).Result);
            // The backup keeps the drawing's bytes as they were before the write.
            Assert.Equal(before, File.ReadAllText(Path.ChangeExtension(host, ".RefManBak")));
            var saved = Drawings.Read(host);
            // The block takes the new file's name, so site becomes site2 with the new path, other
            // is gone and keep is untouched.
            Assert.Equal("new/site2.dwg", (string)Drawings.Block(saved, "site2")["Path"]);
            Assert.Null(Drawings.Block(saved, "site"));
            Assert.Null(Drawings.Block(saved, "other"));
            Assert.Equal("keep.dwg", (string)Drawings.Block(saved, "keep")["Path"]);
            // The layer is renamed with the new block prefix and keeps the host's colour 1 and
            // frozen state, not colour 3 from site2.dwg.
            Assert.Equal(1, (int)Drawings.Layer(saved, "site2|WALLS")["Color"]);
            Assert.True((bool)Drawings.Layer(saved, "site2|WALLS")["IsFrozen"]);
            Assert.Null(Drawings.Layer(saved, "site|WALLS"));
            Assert.Equal("new/logo2.png", (string)saved["Images"]["logo2"]["Source"]);
            Assert.Null(saved["Images"]["logo"]);

            // Read again, the saved drawing lists the new paths, all of them found.
            OneThread.Run(() => entry.StartOverWithFilesButtonCommand.Execute(null));
            Assert.Equal(new[] { "logo2.png", "site2.dwg", "keep.dwg" }, entry.Model.XrefEntries.Select(x => x.FileName));
            Assert.All(entry.Model.XrefEntries, x => Assert.True(x.Found));
        }

        [Fact]
        public void MakePathRelativeClimbsAcrossFolders()
        {
            var dir = Drawings.NewFolder();
            var xref = new XrefEntry(Path.Combine(dir, "plans"), "site.dwg", "site", "site");
            xref.NewPathName = Path.Combine(dir, "refs", "site.dwg");
            // From plans to refs the path climbs one folder and goes down again; ResultingPathName
            // resolves it against plans back to the absolute file.
            xref.MakePathRelative();
            Assert.Equal("../refs/site.dwg", xref.NewPathName);
            Assert.Equal(Path.Combine(dir, "refs", "site.dwg"), xref.ResultingPathName);
        }

        [Fact]
        public void FoundMarkRefreshesOnTheRenameScreenAndExplorerOpensAFolderThatExists()
        {
            var dir = Drawings.NewFolder();
            var host = Drawings.Write(dir, "plan.dwg", new { Blocks = new[] { new { Name = "site", Path = "refs/site.dwg" } } });
            var entry = Drawings.Open(host);
            var site = entry.Model.XrefEntries.Single();
            // refs does not exist yet, so the reference is not found and the explorer path falls
            // back to the host's folder.
            Assert.False(site.Found);
            Assert.Equal(dir, site.ExplorerPath);
            var refreshed = 0;
            site.PropertyChanged += (s, e) => refreshed += e.PropertyName == "Found" ? 1 : 0;
            // The rename screen is shown before the referenced drawing appears on disk.
            entry.SelectRenameButtonCommand.Execute(null);
            Drawings.Write(dir, "refs/site.dwg", new { });

            // PushFrame runs this thread's dispatcher until the timer clears Continue after 2.5
            // seconds, which gives the dispatcher time to run the work that rechecks Found.
            var frame = new DispatcherFrame();
            var stop = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            stop.Tick += (s, e) => frame.Continue = false;
            stop.Start();
            Dispatcher.PushFrame(frame);

            // At least one Found change must have been raised for the binding to refresh, and the
            // explorer path now points at refs.
            Assert.True(refreshed > 0);
            Assert.True(site.Found);
            Assert.Equal(Path.Combine(dir, "refs"), site.ExplorerPath);
        }
    }
}
