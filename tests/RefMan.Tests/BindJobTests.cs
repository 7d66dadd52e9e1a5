/*
 * Tests RefMan's bind operation end to end. Each test writes drawings to disk with Drawings, opens
 * one as a DataEntry, runs RefManOperation.Bind, and then checks two things: the finished
 * CadFileProcess, and the drawing written to the bind folder. OpenHost builds the shared fixture
 * and stores its folder in the static dir, which BindFolder reads, so a test must call OpenHost
 * before it uses BindFolder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brimeto.RefMan.Model;
using Brimeto.RefMan.ModelView;
using Xunit;
using Status = Brimeto.RefMan.Model.CadFileProcess.OperationStatus;

namespace Brimeto.RefMan.Tests
{
    public class BindJobTests
    {
        /// <summary>
        /// OpenHost sets this on every call. It holds the folder of the most recent fixture.
        /// </summary>
        private static string dir;

        /// <summary>
        /// A host with xref A.dwg attached as block PLAN (layers WALLS and DOORS, WALLS's colour
        /// overridden in the host, an image and a shape font of its own), xref B, xref C by its
        /// absolute path with an image beside it rather than at its saved path, an image, its own
        /// DOORS, an unused layer and a linetype of A's name with more dashes.
        /// </summary>
        private static (DataEntry, string) OpenHost(bool insertMode = true, bool purge = true, string version = null)
        {
            dir = Drawings.NewFolder();
            // Each support file holds only its own name as text; the tests check only that these
            // files reach the bind folder.
            foreach (var file in new[] { "logo.png", "a.png", "shapes.shx" })
                File.WriteAllText(Path.Combine(dir, file), file);
            Drawings.Write(dir, "A.dwg", new
            {
                Layers = new object[] { new { Name = "WALLS", Color = 3 }, new { Name = "DOORS", Color = 4, Linetype = "SHAPED" } },
                Linetypes = new[] { new { Name = "SHAPED", ShapeStyles = new[] { "SHAPES" } } },
                TextStyles = new[] { new { Name = "SHAPES", FileName = "shapes.shx", IsShapeFile = true } },
                Entities = new[] { new { Layer = "WALLS" }, new { Layer = "DOORS" } },
                Images = new Dictionary<string, object> { ["a"] = new { Source = "a.png" } },
            });
            Drawings.Write(dir, "B.dwg", new { Layers = new[] { new { Name = "FURNITURE" } } });
            // C's image is saved as img/c.png relative to refs, but the file is written at
            // refs/c.png. The insert-mode test expects c.png to be copied to the bind folder
            // anyway.
            var c = Drawings.Write(dir, Path.Combine("refs", "C.dwg"), new { Images = new Dictionary<string, object> { ["c"] = new { Source = Path.Combine("img", "c.png") } } });
            File.WriteAllText(Path.Combine(dir, "refs", "c.png"), "c.png");
            var host = Drawings.Write(dir, "host.dwg", new
            {
                Version = "AC1024",
                Layers = new object[] { new { Name = "PLAN|WALLS", Color = 1, Overrides = new[] { (int)XrefProp.Color } }, new { Name = "DOORS", Color = 5 }, new { Name = "UNUSED" } },
                Linetypes = new[] { new { Name = "SHAPED", ShapeStyles = new string[] { null, null } } },
                Blocks = new[] { new { Name = "PLAN", Path = "A.dwg" }, new { Name = "B", Path = "B.dwg" }, new { Name = "C", Path = c } },
                Inserts = new[] { new { Block = "PLAN", Layer = "0" }, new { Block = "B", Layer = "0" }, new { Block = "C", Layer = "0" } },
                Entities = new[] { new { Layer = "DOORS" } },
                Images = new Dictionary<string, object> { ["logo"] = new { Source = "logo.png" } },
            });
            var entry = Drawings.Open(host);
            var b = entry.Model.XrefEntriesSimple.Single(x => x.FileName == "B.dwg");
            // B is marked for deletion instead of binding; the bound copy must have neither B's
            // block nor its insert.
            b.Delete = true;
            b.Bind = false;
            // In insert mode, bound layers keep their own names (WALLS). With it off, they get the
            // block prefix (PLAN$0$WALLS), as the first two tests expect.
            entry.Model.Cfg.BindInsertMode = insertMode;
            entry.Model.Cfg.PurgeFiles = purge;
            // Left alone when null, so the entry's own default version stays selected.
            if (version != null)
                entry.SelectedDwgVersion = version;
            return (entry, host);
        }

        private static string BindFolder => Path.Combine(dir, "_RefMan_bind");

        [Fact]
        public void BindInsertsXrefIntoACopyAndListsLayerClashes()
        {
            var (entry, host) = OpenHost(version: "2004");
            Assert.Equal("2004", entry.SelectedDwgVersion);
            var before = File.ReadAllText(host);
            Drawings.Run(entry, RefManOperation.Bind);

            // The host file is byte for byte unchanged, so the bind writes to a copy.
            Assert.Equal(before, File.ReadAllText(host));
            var process = Drawings.Done(entry, host);
            // DOORS exists both in the host and in A, so insert mode reports a layer conflict.
            // WALLS does not clash because the host only has PLAN|WALLS.
            Assert.Equal(Status.BindInsertLayerConflict, process.Result);
            Assert.Equal(new[] { "DOORS" }, process.DuplicatedLayers.Keys);
            Assert.Equal(RefManOperation.Results, entry.Model.SelectedOperation);
            Assert.Equal("Visible", entry.ResultsScreenVisibility);
            // The conflict list is a .txt file in the temp folder that names the host. Each of its
            // lines lists a layer and the xrefs that clash on it.
            var list = Directory.GetFiles(Path.GetTempPath(), "*.txt").Select(File.ReadAllText).Where(t => t.Contains(host)).ToList();
            Assert.Contains(list, t => t.Contains("\tDOORS: , A.dwg"));

            var bound = Drawings.Read(Path.Combine(BindFolder, "host.dwg"));
            // The "2004" selected above is written as AC1018.
            Assert.Equal("AC1018", (string)bound["Version"]);
            // No block keeps a non-empty path, so every remaining xref became an ordinary block.
            Assert.Null(bound["Blocks"].FirstOrDefault(b => (string)b["Path"] != null && (string)b["Path"] != ""));
            Assert.NotNull(Drawings.Block(bound, "PLAN"));
            Assert.Null(Drawings.Block(bound, "B"));
            Assert.DoesNotContain(bound["Inserts"], i => (string)i["Block"] == "B");
            Assert.Equal(1, (int)Drawings.Layer(bound, "WALLS")["Color"]);
            Assert.NotNull(Drawings.Layer(bound, "DOORS"));
            // No "|" remains in any layer name, and UNUSED is gone because purging is on.
            Assert.DoesNotContain(bound["Layers"], l => ((string)l["Name"]).Contains("|"));
            Assert.Null(Drawings.Layer(bound, "UNUSED"));
            foreach (var file in new[] { "logo.png", "a.png", "shapes.shx" })
                Assert.True(File.Exists(Path.Combine(BindFolder, file)), file);
            // The image's active path is rewritten to point into the bind folder.
            Assert.Contains("_RefMan_bind", (string)bound["Images"]["logo"]["Active"]);
        }

        [Fact]
        public void BindModePrefixesLayersKeepsTheVersionAndUnusedLayersWithoutPurge()
        {
            // "Como en DWG" keeps the drawing's own format, so AC1024 stays AC1024.
            var (entry, host) = OpenHost(insertMode: false, purge: false, version: "Como en DWG");
            Drawings.Run(entry, RefManOperation.Bind);

            Assert.Equal(Status.Success, Drawings.Done(entry, host).Result);
            var bound = Drawings.Read(Path.Combine(BindFolder, "host.dwg"));
            Assert.Equal("AC1024", (string)bound["Version"]);
            // The prefixed layer still carries the host's override colour 1.
            Assert.NotNull(Drawings.Layer(bound, "PLAN$0$WALLS"));
            Assert.Equal(1, (int)Drawings.Layer(bound, "PLAN$0$WALLS")["Color"]);
            Assert.NotNull(Drawings.Layer(bound, "PLAN$0$DOORS"));
            // The host's DOORS keeps colour 5, and A's becomes PLAN$0$DOORS, so nothing clashes
            // and the result is Success.
            Assert.Equal(5, (int)Drawings.Layer(bound, "DOORS")["Color"]);
            // UNUSED survives because purging is off.
            Assert.NotNull(Drawings.Layer(bound, "UNUSED"));
            Assert.True(File.Exists(Path.Combine(BindFolder, "c.png")));
        }

        [Fact]
        public void DrawingWithNothingToBindIsCopiedToARootedTarget()
        {
            var folder = Drawings.NewFolder();
            var plain = Drawings.Write(folder, "plain.dwg", new { Layers = new[] { new { Name = "NOTES" } }, Entities = new[] { new { Layer = "NOTES" } } });
            var target = Drawings.NewFolder();
            var entry = Drawings.Open(plain);
            // With a rooted target path, the copy goes straight into that folder and no
            // _RefMan_bind folder is made beside the drawing.
            entry.Model.Cfg.BindTargetPath = target;
            Drawings.Run(entry, RefManOperation.Bind);

            Assert.Equal(Status.Success, Drawings.Done(entry, plain).Result);
            Assert.NotNull(Drawings.Layer(Drawings.Read(Path.Combine(target, "plain.dwg")), "NOTES"));
            Assert.False(Directory.Exists(Path.Combine(folder, "_RefMan_bind")));

            // The drawing's own folder, in other letter case, gets a renamed copy, not the original.
            var before = File.ReadAllText(plain);
            entry = Drawings.Open(plain);
            entry.Model.Cfg.BindTargetPath = folder.ToUpperInvariant();
            Drawings.Run(entry, RefManOperation.Bind);
            Assert.Equal(Status.Success, Drawings.Done(entry, plain).Result);
            Assert.Equal(before, File.ReadAllText(plain));
            // For example, plain.dwg becomes plain.RefMan.Bind.dwg beside the original.
            Assert.True(File.Exists(Path.ChangeExtension(plain, ".RefMan.Bind.dwg")));
        }
    }
}
