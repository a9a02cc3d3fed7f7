/*
 * Gives each test a new temporary folder, runs the built pad, iresedit and ProdEdit executables
 * there under mono, and returns the exit code with the combined output. It also writes the
 * resource databases and the image and palette entries that the editing tools read. Dispose
 * deletes the folder, so tests hold a Tool with using.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Security.Tests
{
    /// <summary>A temporary folder in which the built programs run under mono, as a user would start them.</summary>
    public sealed class Tool : IDisposable
    {
        /// <summary>
        /// Found once, by walking up from the test binaries to the folder that holds Security.slnx.
        /// </summary>
        static readonly string Root = FindRoot();
        /// <summary>
        /// The name of the folder above the test binaries' folder is taken as the build
        /// configuration, for example Debug, so the programs are looked up under the same
        /// configuration.
        /// </summary>
        static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;

        public readonly string Dir = Directory.CreateTempSubdirectory("security-tests").FullName;

        public string PathOf(string name) => Path.Combine(Dir, name);

        public (int Exit, string Output) Pad(params string[] args) => Run("001_part/src", "pad", args);
        public (int Exit, string Output) IResEdit(params string[] args) => Run("002_iresedit/src/iresedit", "iresedit", args);
        public (int Exit, string Output) ProdEdit(params string[] args) => Run("003_ProdEdit/src/CyleTra/Tools/ProdEdit", "ProdEdit", args);

        (int, string) Run(string project, string name, string[] args)
        {
            var info = new ProcessStartInfo("mono") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
            // For example: Root/001_part/src/bin/Debug/net48/pad.exe.
            info.ArgumentList.Add(Path.Combine(Root, project, "bin", Configuration, "net48", name + ".exe"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            using Process process = Process.Start(info);
            // Standard error is read asynchronously while standard output is read to its end, so
            // neither pipe fills and blocks the child. Error text is appended after all of the
            // output, so the two streams do not keep their order relative to each other.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }

        /// <summary>Writes a resource database: an int16 count, then per entry a 9-byte zero-padded ASCII name and an
        /// int32 offset, then the entries' data.</summary>
        public void WriteDatabase(string name, params (string Name, byte[] Data)[] entries)
        {
            using var writer = new BinaryWriter(File.Create(PathOf(name)));
            writer.Write((short)entries.Length);
            // The first entry's data starts after the count and the directory. With two entries
            // that is 2 + 2*13 = 28.
            int offset = 2 + entries.Length * 13;
            foreach (var entry in entries)
            {
                var entryName = new byte[9];
                // Names shorter than 9 bytes are zero-padded; a longer name makes GetBytes throw.
                Encoding.ASCII.GetBytes(entry.Name, entryName);
                writer.Write(entryName);
                writer.Write(offset);
                offset += entry.Data.Length;
            }
            foreach (var entry in entries)
                writer.Write(entry.Data);
        }

        /// <summary>An image entry: uint16 width, uint16 height, then a palette index a pixel.</summary>
        public static byte[] Image(int width, int height, int seed) =>
            new byte[] { (byte)width, (byte)(width >> 8), (byte)height, (byte)(height >> 8) }
                .Concat(Enumerable.Range(0, width * height).Select(i => (byte)(i * 7 + seed))).ToArray();

        /// <summary>A palette entry: an 8-byte header, then 256 RGB triples.</summary>
        public static byte[] Palette(int seed) =>
            new byte[8].Concat(Enumerable.Range(0, 768).Select(i => (byte)(i * 13 + seed))).ToArray();

        /// <summary>
        /// Deletes the folder with everything the programs wrote in it.
        /// </summary>
        public void Dispose() => Directory.Delete(Dir, true);

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // If no ancestor folder holds Security.slnx, dir becomes null and the loop throws.
            while (!File.Exists(Path.Combine(dir.FullName, "Security.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }
}
