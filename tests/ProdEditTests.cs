/*
 * Round-trips the ProdEdit program's export and import over item image and palette databases. It
 * checks the sizes of the rebuilt files, that exporting again gives identical PNGs, and that an
 * image of the wrong size makes import fail without changing either database.
 */
using System.IO;
using Xunit;

namespace Security.Tests
{
    public class ProdEditTests
    {
        [Fact]
        public void ImportRebuildsTheDatabasesThatExportWritesBackOut()
        {
            using var tool = new Tool();
            // A and B are 120x120. SMALL is 10x10 and is moved out of the folder, so the first
            // import sees only images of the required size.
            tool.WriteDatabase("I_ITEM.RES", ("A", Tool.Image(120, 120, 1)), ("B", Tool.Image(120, 120, 2)), ("SMALL", Tool.Image(10, 10, 3)));
            tool.WriteDatabase("P_ITEM.RES", ("A", Tool.Palette(1)), ("B", Tool.Palette(2)), ("SMALL", Tool.Palette(3)));
            Assert.Equal(0, tool.ProdEdit("export", "I_ITEM.RES", "out").Exit);
            File.Move(tool.PathOf("out/SMALL.png"), tool.PathOf("SMALL.png"));
            // Both databases are rewritten with no entries, leaving only the 2-byte count, so
            // import must rebuild them from the PNGs alone.
            tool.WriteDatabase("I_ITEM.RES");
            tool.WriteDatabase("P_ITEM.RES");

            Assert.Equal(0, tool.ProdEdit("import", "I_ITEM.RES", "out").Exit);
            // The expected size is a 2-byte count, three 13-byte directory entries, and two images
            // of 4 header bytes plus 120*120 = 14400 pixels, which gives 14404 each. Each palette
            // is 8 header bytes plus 768, which gives 776.
            Assert.Equal(2 + 3 * 13 + 2 * 14404, new FileInfo(tool.PathOf("I_ITEM.RES")).Length);
            Assert.Equal(2 + 3 * 13 + 2 * 776, new FileInfo(tool.PathOf("P_ITEM.RES")).Length);
            Assert.Equal(0, tool.ProdEdit("export", "I_ITEM.RES", "again").Exit);
            foreach (string name in new[] { "A.png", "B.png" })
                Assert.Equal(File.ReadAllBytes(tool.PathOf("out/" + name)), File.ReadAllBytes(tool.PathOf("again/" + name)));

            byte[] images = File.ReadAllBytes(tool.PathOf("I_ITEM.RES")), palettes = File.ReadAllBytes(tool.PathOf("P_ITEM.RES"));
            File.Move(tool.PathOf("SMALL.png"), tool.PathOf("out/SMALL.png"));
            // With SMALL.png back in the folder, import must exit with 2 and leave both databases
            // exactly as they were.
            var (exit, output) = tool.ProdEdit("import", "I_ITEM.RES", "out");
            Assert.Equal(2, exit);
            Assert.Contains("is not 120x120 in size.", output);
            Assert.Equal(images, File.ReadAllBytes(tool.PathOf("I_ITEM.RES")));
            Assert.Equal(palettes, File.ReadAllBytes(tool.PathOf("P_ITEM.RES")));
        }
    }
}
