/*
 * Converts between a pair of resource databases and a folder of PNG files: an image database named
 * on the command line, and a palette database beside it whose name swaps the leading I_ for P_.
 * Both databases open with the same table, read by ReadDatabaseEntries: a count, then 9-byte names
 * with absolute offsets. Export loads every palette first, then seeks to each image record,
 * rebuilds it as an 8-bit indexed bitmap with the palette of the same name, and saves it. Import
 * builds both databases in memory from 120x120 indexed PNGs and writes them out only at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace BrameRio.ProdEdit
{
    static class Program
    {
        /// <summary>
        /// One row of a database table: the entry name, with trailing zero bytes trimmed, and the
        /// absolute byte position of its record within the same file.
        /// </summary>
        struct Entry
        {
            public string Name;
            public int Offset;
            public Entry(string name, int offset)
            {
                Name = name;
                Offset = offset;
            }
        }

        /// <summary>
        /// Returns 1 for bad arguments, 2 for a missing file or any exception, and 0 on success.
        /// </summary>
        static int Main(string[] args)
        {
            // Lowercasing the command first lets "Export" or "IMPORT" pass the check below.
            if (args.Length != 0)
                args[0] = args[0].ToLowerInvariant();

            if (args.Length != 3 || (args[0] != "import" && args[0] != "export"))
            {
                Console.WriteLine("USAGE: prodedit {import|export} i_item.res directory");
                return 1;
            }

            try
            {
                if (!File.Exists(args[1]))
                {
                    Console.WriteLine("ERROR: Image file does not exist: " + args[1]);
                    return 2;
                }

                string palPath;
                Dictionary<string, Color[]> palettes;
                if (!ReadPalettes(args[1], out palPath, out palettes))
                    return 2;

                if (args[0] == "export")
                {
                    Directory.CreateDirectory(args[2]);
                    string outDir = Path.GetFullPath(args[2]);
                    // The trailing separator makes the StartsWith test below match only paths
                    // inside this folder, not a sibling folder whose name merely begins with the
                    // same text.
                    if (!outDir.EndsWith(Path.DirectorySeparatorChar.ToString()) && !outDir.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                        outDir += Path.DirectorySeparatorChar;
                    using (BinaryReader reader = new BinaryReader(File.OpenRead(args[1])))
                    {
                        Entry[] entries = ReadDatabaseEntries(reader);
                        foreach (Entry entry in entries)
                        {
                            Color[] colors = null;
                            // An image with no palette entry of the same name is skipped, because
                            // ReadImage needs colors to fill the bitmap's palette.
                            if (palettes != null && !palettes.TryGetValue(entry.Name, out colors))
                            {
                                Console.WriteLine("WARN: Embedded image " + entry.Name + " was ignored due to a missing palette.");
                                continue;
                            }

                            string outPath = Path.GetFullPath(Path.Combine(outDir, entry.Name + ".png"));
                            // A name containing ".." or a rooted path resolves outside outDir and
                            // is skipped rather than written elsewhere.
                            if (!outPath.StartsWith(outDir, StringComparison.OrdinalIgnoreCase))
                            {
                                Console.WriteLine("WARN: Embedded image " + entry.Name + " was ignored due to an invalid name.");
                                continue;
                            }

                            reader.BaseStream.Position = entry.Offset;
                            using (Bitmap bmp = ReadImage(reader.BaseStream, colors))
                                bmp.Save(outPath, ImageFormat.Png);
                            Console.WriteLine(entry.Name);
                        }
                    }
                    Console.WriteLine("Export complete.");
                }
                else
                {
                    // Both loops below walk this same array in the same order, so the offsets
                    // written into the tables match the order in which records are appended.
                    string[] files = Directory.GetFiles(args[2], "*.png");

                    using (BinaryWriter imgWriter = new BinaryWriter(new MemoryStream()))
                    using (BinaryWriter palWriter = new BinaryWriter(new MemoryStream()))
                    {
                        // The table count excludes the extra terminating entry written after the
                        // loop.
                        imgWriter.Write((ushort)files.Length);
                        palWriter.Write((ushort)files.Length);
                        // The records start right after the table: 2 bytes of count plus 13 bytes
                        // (9 for the name, 4 for the offset) per file and one terminator. With 3
                        // files that is 4*13+2 = 54.
                        int offset = (files.Length + 1) * 13 + 2;
                        byte[] name = new byte[9];
                        for (int i = 0; i < files.Length; i++)
                        {
                            string imageName = Path.GetFileNameWithoutExtension(files[i]).ToUpperInvariant();
                            if (imageName.Length == 0 || Encoding.ASCII.GetByteCount(imageName) > 8)
                                throw new ArgumentException(files[i] + " must have a name from 1 to 8 low ASCII characters (excluding the extension).");

                            Encoding.ASCII.GetBytes(imageName, 0, imageName.Length, name, 0);
                            imgWriter.Write(name, 0, name.Length);
                            // Each image record is 4 bytes of width and height plus 120*120 pixel
                            // bytes = 14404. With 3 files, the offsets are 54, 14458 and 28862,
                            // and the terminator holds 43266.
                            imgWriter.Write(offset + i * 14404);
                            palWriter.Write(name, 0, name.Length);
                            // Each palette record is 8 header bytes plus 256 RGB triples = 776.
                            // With 3 files, the offsets are 54, 830 and 1606, and the terminator
                            // holds 2382.
                            palWriter.Write(offset + i * 776);
                            // Clearing the buffer keeps bytes from a longer earlier name out of a
                            // shorter one. The 9th byte always stays zero because names are
                            // limited to 8.
                            Array.Clear(name, 0, name.Length);
                        }

                        // After the last clear the buffer is all zeros, so the terminator has an
                        // empty name and marks where the last record ends.
                        imgWriter.Write(name);
                        imgWriter.Write(offset + files.Length * 14404);
                        palWriter.Write(name);
                        palWriter.Write(offset + files.Length * 776);

                        foreach (string file in files)
                        {
                            using (Image img = Image.FromFile(file))
                            {
                                Bitmap bmp = img as Bitmap;
                                if (bmp == null)
                                    throw new InvalidDataException(file + " is not a bitmap.");
                                if (bmp.PixelFormat != PixelFormat.Format8bppIndexed)
                                    throw new InvalidDataException(file + " is not 8-bit indexed.");
                                if (bmp.Width != 120 || bmp.Height != 120)
                                    throw new InvalidDataException(file + " is not 120x120 in size.");

                                WriteImage(imgWriter, bmp);
                                // These two ints form the 8-byte header that ReadPalette skips on
                                // export.
                                palWriter.Write(0x308);
                                palWriter.Write(0xB123);
                                Color[] entries = bmp.Palette.Entries;
                                for (int i = 0; i < entries.Length; i++)
                                {
                                    Color color = entries[i];
                                    palWriter.Write(color.R);
                                    palWriter.Write(color.G);
                                    palWriter.Write(color.B);
                                }

                                // A palette with fewer than 256 colors is padded with black, so
                                // every record stays exactly 776 bytes and matches the offsets
                                // already written.
                                for (int i = entries.Length; i < 256; i++)
                                {
                                    palWriter.Write((byte)0);
                                    palWriter.Write((byte)0);
                                    palWriter.Write((byte)0);
                                }
                            }
                            Console.WriteLine(Path.GetFileNameWithoutExtension(file));
                        }

                        // the databases are written only once every file has been read, so a bad file leaves both as they were
                        using (FileStream imgFile = new FileStream(args[1], FileMode.Open, FileAccess.ReadWrite))
                            ((MemoryStream)imgWriter.BaseStream).WriteTo(imgFile);
                        // Both databases are overwritten from their first byte, so each must
                        // already exist. palPath was found by ReadPalettes even on import.
                        using (FileStream palFile = new FileStream(palPath, FileMode.Open, FileAccess.ReadWrite))
                            ((MemoryStream)palWriter.BaseStream).WriteTo(palFile);
                    }

                    Console.WriteLine("Import complete.");
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR: " + ex.GetType().Name + ": " + ex.Message);
                return 2;
            }
        }

        static Entry[] ReadDatabaseEntries(BinaryReader reader)
        {
            // The count covers only real entries, so the terminating entry written on import is
            // never read here.
            Entry[] entries = new Entry[reader.ReadInt16()];
            for (int i = 0; i < entries.Length; i++)
            {
                byte[] name = reader.ReadBytes(9);
                int totalChars = name.Length;
                // Trims the zero padding from the right. For "ITEM" the bytes are 49 54 45 4D
                // followed by five zeros, leaving totalChars = 4.
                while (name[totalChars - 1] == 0)
                    totalChars--;

                entries[i] = new Entry(Encoding.ASCII.GetString(name, 0, totalChars), reader.ReadInt32());
            }
            return entries;
        }

        static unsafe Bitmap ReadImage(Stream imgFile, Color[] colors)
        {
            // Width and height are little-endian 16-bit values built from two single bytes,
            // matching the ushorts WriteImage writes.
            int width = imgFile.ReadByte() | imgFile.ReadByte() << 8;
            int height = imgFile.ReadByte() | imgFile.ReadByte() << 8;

            if (height <= 0)
                throw new InvalidDataException("Invalid image file.");

            Bitmap bmp = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
            // Palette returns a copy, so the entries are filled in on that copy and then assigned
            // back. Any slots past colors.Length keep the bitmap's default entries.
            ColorPalette pal = bmp.Palette;
            for (int i = 0; i < colors.Length; i++)
                pal.Entries[i] = colors[i];

            bmp.Palette = pal;

            BitmapData data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            byte* pixels = (byte*)data.Scan0.ToPointer();
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int pixel = imgFile.ReadByte();
                    if (pixel < 0)
                        throw new InvalidDataException("Invalid image data.");
                    pixels[x] = (byte)pixel;
                }
                // Rows in locked bitmap memory are Stride bytes apart, which can exceed width
                // because of row padding. Only the first width bytes of each row are filled.
                pixels += data.Stride;
            }
            bmp.UnlockBits(data);
            return bmp;
        }

        static Color[] ReadPalette(Stream paletteFile)
        {
            Color[] colors = new Color[256];
            paletteFile.Seek(8, SeekOrigin.Current); // skip header
            for (int i = 0; i < colors.Length; i++)
            {
                int r = paletteFile.ReadByte();
                int g = paletteFile.ReadByte();
                int b = paletteFile.ReadByte();
                // Once the stream ends, every later ReadByte also returns -1, so a short read of r
                // or g also leaves b negative. Checking b alone catches any truncated triple.
                if (b < 0)
                    throw new InvalidDataException("Invalid palette file.");

                colors[i] = Color.FromArgb(r, g, b);
            }
            return colors;
        }

        static bool ReadPalettes(string imagePath, out string palettePath, out Dictionary<string, Color[]> namedPalettes)
        {
            namedPalettes = null;
            string imageFilename = Path.GetFileName(imagePath);
            // For a path such as data\I_ITEM.RES, this gives data\P_ITEM.RES. Without the I_
            // prefix, the path is null and the error below is reported.
            palettePath = imageFilename.StartsWith("I_", StringComparison.OrdinalIgnoreCase) ? Path.Combine(Path.GetDirectoryName(imagePath), "P_" + imageFilename.Substring(2)) : null;

            if (palettePath == null || !File.Exists(palettePath))
            {
                Console.WriteLine("ERROR: Missing palette file: " + palettePath);
                return false;
            }

            namedPalettes = new Dictionary<string, Color[]>();
            using (BinaryReader reader = new BinaryReader(File.OpenRead(palettePath)))
            {
                var entries = ReadDatabaseEntries(reader);
                for (int i = 0; i < entries.Length; i++)
                {
                    reader.BaseStream.Position = entries[i].Offset;
                    // If two entries share a name, the later record replaces the earlier one in
                    // the dictionary.
                    namedPalettes[entries[i].Name] = ReadPalette(reader.BaseStream);
                }
            }

            return true;
        }

        static unsafe void WriteImage(BinaryWriter writer, Bitmap bmp)
        {
            // Width and height are cast to ushort to fill the 4-byte record header that ReadImage
            // decodes. Import only passes 120x120 bitmaps here.
            writer.Write((ushort)bmp.Width);
            writer.Write((ushort)bmp.Height);

            BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
            byte[] pixels = new byte[bmp.Width * bmp.Height];
            byte* curPtr = (byte*)data.Scan0.ToPointer();
            // Copies each row without its stride padding into one contiguous array, so the record
            // holds exactly width*height bytes: 14400 for a 120x120 image.
            for (int i = 0, y = 0; y < bmp.Height; y++)
            {
                for (int x = 0; x < bmp.Width; x++)
                {
                    pixels[i] = curPtr[x];
                    i++;
                }
                curPtr += data.Stride;
            }
            bmp.UnlockBits(data);
            writer.Write(pixels);
        }
    }
}
