/*
 * Converts between an image database file and a folder of PNG files. Export decodes each embedded
 * image with its palette and saves it as an 8-bit indexed PNG. Import writes the pixels and
 * palette of matching PNGs back into the database in place. The image database and its companion
 * palette database share one entry-table layout, parsed by ReadDatabaseEntries. Each entry offset
 * points either at an image record (16-bit width, 16-bit height, raw palette indices) or at a
 * palette record (8 header bytes, 256 RGB triples). ReadPalettes runs first, because both modes
 * look palettes up by entry name in the dictionary it builds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace BrameRio.IResEdit {

    static class Program {

        /// <summary>
        /// Table record holding the entry name with its padding zeros trimmed, and the absolute
        /// byte offset of its record within the same file.
        /// </summary>
        struct Entry {
            public string Name;
            public int Offset;
            public Entry(string name, int offset) {
                Name = name;
                Offset = offset;
            }
        }

        /// <summary>
        /// Returns 1 on bad usage, 2 when a file is missing or a database cannot be parsed, and 0
        /// otherwise. During import, problems with single PNG files only print warnings and do not
        /// change the exit code.
        /// </summary>
        static int Main(string[] args) {

            // Only the mode is lowercased, so IMPORT or Export are accepted while the paths keep
            // their case.
            if (args.Length > 0)
                args[0] = args[0].ToLowerInvariant();

            if (args.Length != 3 || (args[0] != "import" && args[0] != "export")) {
                Console.WriteLine("USAGE: iresedit {import|export} i_foo.res directory");
                return 1;
            }

            try {
                if (!File.Exists(args[1])) {
                    Console.WriteLine("ERROR: Image file does not exist: " + args[1]);
                    return 2;
                }

                string paletteFilename;
                Color[] palette;
                Dictionary<string, Color[]> namedPalettes;

                // ReadPalettes prints its own error message, so this branch only returns the error
                // code.
                if (!ReadPalettes(args[1], out paletteFilename, out palette, out namedPalettes))
                    return 2;

                if (args[0] == "export") {
                    Directory.CreateDirectory(args[2]);

                    using (BinaryReader reader = new BinaryReader(File.OpenRead(args[1]))) {

                        // parse image database contents
                        Entry[] entries = ReadDatabaseEntries(reader);

                        // add image files
                        foreach (Entry entry in entries) {

                            // use named palette, if needed and possible
                            Color[] activePalette = palette;
                            // On success, TryGetValue replaces activePalette with the palette
                            // stored under the same name. The lookup is case-sensitive, so an
                            // entry whose palette differs in case is skipped.
                            if (namedPalettes != null && !namedPalettes.TryGetValue(entry.Name, out activePalette)) {
                                Console.WriteLine("WARN: Embedded image " + entry.Name + " was ignored due to a missing palette.");
                                continue;
                            }

                            // read embedded image
                            reader.BaseStream.Position = entry.Offset;
                            // ReadImage reads from the current stream position, so the seek above
                            // must come first. The saved PNG keeps its 8-bit indexed pixels and
                            // palette, the format import checks for.
                            using (Bitmap image = ReadImage(reader.BaseStream, activePalette))
                                image.Save(Path.Combine(args[2], entry.Name + ".png"), ImageFormat.Png);

                            // done
                            Console.WriteLine(entry.Name);
                        }
                    }
                    Console.WriteLine("Export complete.");
                }

                else {
                    // args = "import", "$image_file", "$import_dir"
                    using (BinaryReader imgReader = new BinaryReader(new FileStream(args[1], FileMode.Open, FileAccess.ReadWrite)))
                    using (BinaryReader palReader = namedPalettes == null ? null : new BinaryReader(new FileStream(paletteFilename, FileMode.Open, FileAccess.ReadWrite))) {

                        // parse database
                        Entry[] entries = ReadDatabaseEntries(imgReader);
                        // Both databases are opened for writing because import patches bytes in
                        // place. The palette table is read only when named palettes exist.
                        Entry[] palEntries = palReader == null ? null : ReadDatabaseEntries(palReader);

                        // update embedded images
                        foreach (string file in Directory.GetFiles(args[2], "*.png")) {
                            // find matching entry
                            string imageName = Path.GetFileNameWithoutExtension(file);
                            // PNG names are matched to entries ignoring case, and the first match
                            // wins; for example, foo.png updates an entry named FOO.
                            int imgIndex = -1;
                            for (int i = 0; i < entries.Length; i++) {
                                if (string.Equals(entries[i].Name, imageName, StringComparison.OrdinalIgnoreCase)) {
                                    imgIndex = i;
                                    break;
                                }
                            }
                            if (imgIndex == -1) {
                                Console.WriteLine("WARN: Image " + Path.GetFileName(file) + " ignored (no matching embedded image)");
                                continue;
                            }
                            // This check uses the entry's stored name as the dictionary key. The
                            // palette written below is found separately, by a case-insensitive
                            // search of palEntries.
                            if (namedPalettes != null && !namedPalettes.ContainsKey(entries[imgIndex].Name)) {
                                Console.WriteLine("WARN: Embedded image " + entries[imgIndex].Name + " ignored (missing palette)");
                                continue;
                            }

                            // update image
                            try {
                                // read image
                                using (Image importImage = Image.FromFile(file)) {
                                    // validate image
                                    Bitmap bmp = importImage as Bitmap;
                                    // WriteImage copies raw palette indices, so the file must load
                                    // as a bitmap with one byte per pixel.
                                    if (bmp == null)
                                        throw new InvalidDataException("not a bitmap");
                                    if (bmp.PixelFormat != PixelFormat.Format8bppIndexed)
                                        throw new InvalidDataException("not 8-bit indexed");

                                    // Reads the stored little-endian size. After these four bytes
                                    // the stream sits exactly on the pixel data that WriteImage
                                    // overwrites.
                                    imgReader.BaseStream.Position = entries[imgIndex].Offset;
                                    int width = imgReader.BaseStream.ReadByte() | (imgReader.BaseStream.ReadByte() << 8);
                                    int height = imgReader.BaseStream.ReadByte() | (imgReader.BaseStream.ReadByte() << 8);
                                    // Equal dimensions keep the rewritten pixel block at exactly
                                    // width*height bytes, so the bytes following this record are
                                    // left untouched.
                                    if (width != bmp.Width || height != bmp.Height)
                                        throw new InvalidDataException("size must be " + width + "x" + height);

                                    // write image
                                    WriteImage(imgReader.BaseStream, bmp);

                                    // write palette
                                    if (palReader != null) {
                                        foreach (Entry entry in palEntries) {
                                            if (string.Equals(entry.Name, imageName, StringComparison.OrdinalIgnoreCase)) {
                                                // Skips the same 8 header bytes that ReadPalette
                                                // skips, landing on the first RGB triple. One triple
                                                // is written per color of the PNG's palette, in
                                                // palette order.
                                                palReader.BaseStream.Position = entry.Offset + 8;
                                                foreach (Color color in bmp.Palette.Entries) {
                                                    palReader.BaseStream.WriteByte(color.R);
                                                    palReader.BaseStream.WriteByte(color.G);
                                                    palReader.BaseStream.WriteByte(color.B);
                                                }
                                                break;
                                            }
                                        }
                                    }
                                }

                                // done
                                Console.WriteLine(entries[imgIndex].Name);
                            }
                            catch (Exception ex) {
                                // Any exception for this file, from loading through the size check
                                // and writing, only skips it and moves on to the next PNG.
                                Console.WriteLine("WARN: Image " + Path.GetFileName(file) + " ignored (" + ex.Message + ")");
                                continue;
                            }
                        }
                    }
                    Console.WriteLine("Import complete.");
                }

                return 0;
            }
            catch (Exception ex) {
                // Reached for unreadable files and malformed tables or records, such as an image
                // record that ends early during export.
                Console.WriteLine($"ERROR: {ex.GetType().Name}: {ex.Message} (This may not be a valid image database.)");
                return 2;
            }
        }

        /// <summary>
        /// Reads a little-endian 16-bit entry count, then 13 bytes per entry: a 9-byte zero-padded
        /// ASCII name and a little-endian 32-bit offset. For example, a count of 3 makes the table
        /// 2 + 39 = 41 bytes.
        /// </summary>
        static Entry[] ReadDatabaseEntries(BinaryReader reader) {
            int count = reader.ReadInt16();
            Entry[] entries = new Entry[count];
            for (int i = 0; i < entries.Length; i++) {
                byte[] nameBuffer = reader.ReadBytes(9);
                int nameEnd = nameBuffer.Length;
                // Trims trailing zero bytes only, so TITLE followed by four zeros yields the name
                // TITLE.
                while (nameBuffer[nameEnd - 1] == 0)
                    --nameEnd;

                entries[i] = new Entry(
                    Encoding.ASCII.GetString(nameBuffer, 0, nameEnd),
                    reader.ReadInt32()
                );
            }
            return entries;
        }

        /// <summary>
        /// Expects the stream at an image record. Each size is built from two bytes; for example,
        /// 0x40 then 0x01 gives 0x40 | (0x01 &lt;&lt; 8) = 320.
        /// </summary>
        static Bitmap ReadImage(Stream imgFile, Color[] colors) {
            int width = imgFile.ReadByte() | (imgFile.ReadByte() << 8);
            int height = imgFile.ReadByte() | (imgFile.ReadByte() << 8);

            // A missing byte makes ReadByte return -1, and OR with -1 or a shifted -1 is negative.
            // So this also catches a stream that ends inside the height field.
            if (height <= 0)
                throw new InvalidDataException("Invalid image file.");

            Bitmap img = new Bitmap(width, height, PixelFormat.Format8bppIndexed);

            // load image palette
            ColorPalette palette = img.Palette;
            // Copies the colors into the 256 entries of the 8-bit palette. The Palette getter
            // returns a copy, which is why it is assigned back afterwards.
            for (int i = 0; i < colors.Length; i++)
                palette.Entries[i] = colors[i];
            img.Palette = palette;

            // read image
            unsafe {
                // get image buffer
                BitmapData data = img.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
                // Bitmap rows are Stride bytes apart, which can exceed the width because rows are
                // padded. The pointer therefore advances by Stride per row, while the file
                // supplies exactly width bytes per row.
                byte* imgPtr = (byte*)data.Scan0.ToPointer();

                // read image
                for (int y = 0; y < height; y++) {
                    for (int x = 0; x < width; x++) {
                        int val = imgFile.ReadByte();
                        // ReadByte returns -1 at end of stream, meaning the record holds fewer
                        // than width*height pixels.
                        if (val < 0)
                            throw new InvalidDataException("Invalid image data.");

                        imgPtr[x] = (byte)val;
                    }
                    imgPtr += data.Stride;
                }

                // save image buffer
                img.UnlockBits(data);
            }

            return img;
        }

        /// <summary>
        /// Reads from the current position: skips an 8-byte record header, then reads 256 RGB
        /// triples (768 bytes) as opaque colors.
        /// </summary>
        static Color[] ReadPalette(Stream paletteFile) {
            Color[] colors = new Color[256];
            paletteFile.Seek(8, SeekOrigin.Current);
            for (int i = 0; i < colors.Length; i++) {
                int r = paletteFile.ReadByte(), g = paletteFile.ReadByte(), b = paletteFile.ReadByte();
                // Only b is tested because, once the stream is exhausted, further ReadByte calls
                // also return -1, so a short read shows up in b.
                if (b < 0)
                    throw new InvalidDataException("Invalid palette file.");

                colors[i] = Color.FromArgb(r, g, b);
            }
            return colors;
        }

        static bool ReadPalettes(string imagePath, out string palettePath, out Color[] palette, out Dictionary<string, Color[]> namedPalettes) {
            palette = null;
            namedPalettes = null;

            string imageFile = Path.GetFileName(imagePath);
            // Replaces a leading I_ (matched in any case) with P_ in the same directory; for
            // example, data/i_foo.res maps to data/P_foo.res.
            palettePath = imageFile.StartsWith("I_", StringComparison.OrdinalIgnoreCase)
                ? Path.Combine(Path.GetDirectoryName(imagePath), "P_" + imageFile.Substring(2))
                : null;
            bool hasMultiplePalettes = true;

            // A file name without the prefix leaves palettePath null, so the message shows no
            // path.
            if (palettePath == null || !File.Exists(palettePath)) {
                Console.WriteLine("ERROR: Missing palette file: " + palettePath);
                return false;
            }

            // read palettes
            if (!hasMultiplePalettes) {
                using (FileStream palFile = File.OpenRead(palettePath))
                    palette = ReadPalette(palFile);
            }
            else {
                // Palettes are keyed by their stored entry name. If a name repeats, the later
                // palette replaces the earlier one.
                namedPalettes = new Dictionary<string, Color[]>();

                using (BinaryReader paletteReader = new BinaryReader(File.OpenRead(palettePath))) {
                    // parse database
                    Entry[] palEntries = ReadDatabaseEntries(paletteReader);

                    // add palettes
                    for (int i = 0; i < palEntries.Length; i++) {
                        // Offsets are absolute, and ReadPalette skips the record header from this
                        // position.
                        paletteReader.BaseStream.Position = palEntries[i].Offset;
                        namedPalettes[palEntries[i].Name] = ReadPalette(paletteReader.BaseStream);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Expects the stream positioned at the pixel data of a record whose stored size equals the
        /// bitmap's size.
        /// </summary>
        static void WriteImage(Stream stream, Bitmap bmp) {
            // read pixels from bitmap buffer
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
            // Packs the rows tightly, dropping stride padding, so the written block is
            // width*height bytes in the same layout ReadImage reads.
            byte[] imgBytes = new byte[bmp.Width * bmp.Height];
            unsafe {
                byte* imgPtr = (byte*)data.Scan0.ToPointer();
                int i = 0;
                for (int y = 0; y < bmp.Height; y++) {
                    for (int x = 0; x < bmp.Width; x++) {
                        imgBytes[i++] = imgPtr[x];
                    }
                    imgPtr += data.Stride;
                }
            }
            bmp.UnlockBits(data);

            // write to database
            stream.Write(imgBytes, 0, imgBytes.Length);
        }
    }
}
