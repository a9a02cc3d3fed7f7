/*
 * Runs the iresedit program's export and import commands against small image and palette databases
 * built in a temporary folder. Export is expected to write one PNG for each image entry that has a
 * palette entry of the same name and to warn about the rest. Import is expected to read those PNGs
 * back into both databases, skip files that do not fit, and fail when the palette database is
 * absent. The import tests export first, so the output folder holds files for import to read.
 */
using System.IO;
using Xunit;

namespace Security.Tests
{
    public class IResEditTests
    {
        [Fact]
        public void ExportWritesAPngForEachEntryWithAPalette()
        {
            using var tool = new Tool();
            // Entry A is 3x2 and entry B is 4x4. Only A gets a palette, so export should write A
            // and warn about B.
            tool.WriteDatabase("I_X.RES", ("A", Tool.Image(3, 2, 1)), ("B", Tool.Image(4, 4, 2)));
            tool.WriteDatabase("P_X.RES", ("A", Tool.Palette(1)));

            // The palette database is not named in the arguments. A still gets its palette, so the
            // program is expected to locate P_X.RES from the image file it is given.
            var (exit, output) = tool.IResEdit("export", "I_X.RES", "out");

            Assert.Equal(0, exit);
            Assert.Contains("WARN: Embedded image B was ignored due to a missing palette.", output);
            // Comparing the exact array of files fails if B.png or any other extra file was
            // written.
            Assert.Equal(new[] { tool.PathOf("out/A.png") }, Directory.GetFiles(tool.PathOf("out")));
        }

        [Fact]
        public void ImportWritesEditedPngsBackInPlace()
        {
            using var tool = new Tool();
            tool.WriteDatabase("I_X.RES", ("A", Tool.Image(3, 2, 1)), ("B", Tool.Image(4, 4, 2)));
            tool.WriteDatabase("P_X.RES", ("A", Tool.Palette(1)), ("B", Tool.Palette(2)));
            // These snapshots are taken before export, so after import the databases can be
            // compared byte for byte against them.
            byte[] images = File.ReadAllBytes(tool.PathOf("I_X.RES")), palettes = File.ReadAllBytes(tool.PathOf("P_X.RES"));
            Assert.Equal(0, tool.IResEdit("export", "I_X.RES", "out").Exit);

            // Both databases are overwritten with different seeds. An exact match afterwards can
            // then only come from the exported PNGs, which shows that pixels and palette survive
            // the round trip.
            tool.WriteDatabase("I_X.RES", ("A", Tool.Image(3, 2, 5)), ("B", Tool.Image(4, 4, 6)));
            tool.WriteDatabase("P_X.RES", ("A", Tool.Palette(5)), ("B", Tool.Palette(6)));
            var (exit, output) = tool.IResEdit("import", "I_X.RES", "out");

            Assert.Equal(0, exit);
            Assert.Contains("Import complete.", output);
            Assert.Equal(images, File.ReadAllBytes(tool.PathOf("I_X.RES")));
            Assert.Equal(palettes, File.ReadAllBytes(tool.PathOf("P_X.RES")));
        }

        [Fact]
        public void ImportSkipsPngsThatDoNotFitAndNeedsThePaletteFile()
        {
            using var tool = new Tool();
            tool.WriteDatabase("I_X.RES", ("A", Tool.Image(3, 2, 1)), ("B", Tool.Image(4, 4, 2)));
            tool.WriteDatabase("P_X.RES", ("A", Tool.Palette(1)), ("B", Tool.Palette(2)));
            Assert.Equal(0, tool.IResEdit("export", "I_X.RES", "out").Exit);
            // B.png now holds A's 3x2 image, which does not fit B's 4x4 entry, and C.png has no
            // entry named C.
            File.Copy(tool.PathOf("out/A.png"), tool.PathOf("out/B.png"), true);
            File.Copy(tool.PathOf("out/A.png"), tool.PathOf("out/C.png"));
            byte[] images = File.ReadAllBytes(tool.PathOf("I_X.RES")), palettes = File.ReadAllBytes(tool.PathOf("P_X.RES"));

            var (exit, output) = tool.IResEdit("import", "I_X.RES", "out");

            Assert.Equal(0, exit);
            Assert.Contains("WARN: Image B.png ignored (size must be 4x4)", output);
            Assert.Contains("WARN: Image C.png ignored (no matching embedded image)", output);
            // Both databases must stay unchanged: A.png is A's own export, and the other two files
            // are skipped.
            Assert.Equal(images, File.ReadAllBytes(tool.PathOf("I_X.RES")));
            Assert.Equal(palettes, File.ReadAllBytes(tool.PathOf("P_X.RES")));

            // Without the palette database, import ends with exit code 2 instead of 0 with
            // warnings.
            File.Delete(tool.PathOf("P_X.RES"));
            (exit, output) = tool.IResEdit("import", "I_X.RES", "out");
            Assert.Equal(2, exit);
            Assert.Contains("ERROR: Missing palette file", output);
        }
    }
}
