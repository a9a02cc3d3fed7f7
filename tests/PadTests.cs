/*
 * Runs the pad program end to end: key generation with gen, in-place encryption with enc and
 * decryption with dec, renaming of files and folders to hex, and argument errors. Each test works
 * in its own temporary folder through Tool. The tests check both the bytes on disk and the exit
 * codes, which they expect to be 0 on success, 1 for a wrong key and 2 for bad arguments.
 */
using System;
using System.IO;
using Xunit;

namespace Security.Tests
{
    public class PadTests
    {
        /// <summary>
        /// Seeding Random with the length makes the data the same on every run for a given length,
        /// so a failure can be repeated.
        /// </summary>
        static byte[] RandomBytes(int length)
        {
            var bytes = new byte[length];
            new Random(length).NextBytes(bytes);
            return bytes;
        }

        [Fact]
        public void GenMakesARandomKeyOrTheSameKeyFromAPasswordFile()
        {
            using var tool = new Tool();
            File.WriteAllText(tool.PathOf("pw"), "correct horse");
            // Two gen runs draw random keys, and two more derive keys from the same password file.
            foreach (var args in new[] { new[] { "gen", "k1" }, new[] { "gen", "k2" }, new[] { "gen", "-pf", "pw", "p1" }, new[] { "gen", "-pf", "pw", "p2" } })
                Assert.Equal(0, tool.Pad(args).Exit);

            byte[] k1 = File.ReadAllBytes(tool.PathOf("k1"));
            // A random key must be 32 bytes, and two of them must differ. The two password keys
            // must match, so -pf derives the key only from the file's contents.
            Assert.Equal(32, k1.Length);
            Assert.NotEqual(k1, File.ReadAllBytes(tool.PathOf("k2")));
            Assert.Equal(File.ReadAllBytes(tool.PathOf("p1")), File.ReadAllBytes(tool.PathOf("p2")));
        }

        [Fact]
        public void EncThenDecRestoresFilesAndAnotherKeyLeavesThemEncrypted()
        {
            using var tool = new Tool();
            tool.Pad("gen", "key");
            tool.Pad("gen", "other");
            byte[] big = RandomBytes(200003), small = RandomBytes(15);
            File.WriteAllBytes(tool.PathOf("big"), big);
            File.WriteAllBytes(tool.PathOf("small"), small);

            Assert.Equal(0, tool.Pad("enc", "-k", "key", "big", "small").Exit);
            byte[] encrypted = File.ReadAllBytes(tool.PathOf("big"));
            // Only the leading bytes are compared, because the encrypted file may be longer than
            // the original.
            Assert.NotEqual(big, encrypted[..big.Length]);
            Assert.NotEqual(small, File.ReadAllBytes(tool.PathOf("small"))[..small.Length]);

            // Decrypting with the wrong key must exit with 1 and leave the file exactly as
            // encrypted.
            var (exit, output) = tool.Pad("dec", "-k", "other", "big");
            Assert.Equal(1, exit);
            Assert.Contains("Password is wrong or file is not encrypted.", output);
            Assert.Equal(encrypted, File.ReadAllBytes(tool.PathOf("big")));

            // Both files are decrypted in one call, and each must come back byte for byte.
            Assert.Equal(0, tool.Pad("dec", "-k", "key", "big", "small").Exit);
            Assert.Equal(big, File.ReadAllBytes(tool.PathOf("big")));
            Assert.Equal(small, File.ReadAllBytes(tool.PathOf("small")));
        }

        [Fact]
        public void KeyMixedWithPasswordNeedsBothToDecrypt()
        {
            using var tool = new Tool();
            tool.Pad("gen", "key");
            File.WriteAllText(tool.PathOf("pw"), "correct horse");
            byte[] data = RandomBytes(100);
            File.WriteAllBytes(tool.PathOf("f"), data);

            // A file encrypted with both key and password must fail with the key alone (exit 1)
            // and decrypt only when both are given.
            Assert.Equal(0, tool.Pad("enc", "-k", "key", "-pf", "pw", "f").Exit);
            Assert.Equal(1, tool.Pad("dec", "-k", "key", "f").Exit);
            Assert.Equal(0, tool.Pad("dec", "-k", "key", "-pf", "pw", "f").Exit);
            Assert.Equal(data, File.ReadAllBytes(tool.PathOf("f")));
        }

        [Fact]
        public void NamesBecomeHexKeepingTheirExtensionAndComeBack()
        {
            using var tool = new Tool();
            tool.Pad("gen", "key");
            File.WriteAllText(tool.PathOf("a.txt"), "hello");

            // With -n the name becomes hex, and -e keeps the extension. The expected name is one
            // or more groups of 32 hex digits followed by .txt.
            Assert.Equal(0, tool.Pad("enc", "-k", "key", "-n", "-e", "a.txt").Exit);
            string name = Path.GetFileName(Assert.Single(Directory.GetFiles(tool.Dir, "*.txt")));
            Assert.Matches("^([0-9A-Fa-f]{32})+\\.txt$", name);

            // Decrypting by the encrypted name with the same flags must restore both the name and
            // the content.
            Assert.Equal(0, tool.Pad("dec", "-k", "key", "-n", "-e", name).Exit);
            Assert.Equal("hello", File.ReadAllText(tool.PathOf("a.txt")));
        }

        [Fact]
        public void RecursiveRenameRenamesSubfoldersButNotTheNamedFolder()
        {
            using var tool = new Tool();
            tool.Pad("gen", "key");
            Directory.CreateDirectory(tool.PathOf("t/s1/s2"));
            string[] files = { "t/x.txt", "t/s1/y.txt", "t/s1/s2/z.txt" };
            foreach (string file in files)
                File.WriteAllText(tool.PathOf(file), file);

            Assert.Equal(0, tool.Pad("enc", "-k", "key", "-r", "-n", "t/*").Exit);
            Assert.True(Directory.Exists(tool.PathOf("t")));
            Assert.False(Directory.Exists(tool.PathOf("t/s1")));
            // A renamed folder's name ends with four extra hex digits after the 32-digit groups,
            // unlike the file name checked in the previous test.
            Assert.Matches("^([0-9A-Fa-f]{32})+[0-9A-Fa-f]{4}$", Path.GetFileName(Assert.Single(Directory.GetDirectories(tool.PathOf("t")))));

            Assert.Equal(0, tool.Pad("dec", "-k", "key", "-r", "-n", "t/*").Exit);
            foreach (string file in files)
                Assert.Equal(file, File.ReadAllText(tool.PathOf(file)));
        }

        [Theory]
        [InlineData("ERROR: -e cannot be used without -n.", "enc", "-k", "key", "-e", "f")]
        [InlineData("ERROR: No key was specified.", "enc", "f")]
        public void ArgumentErrorsExitWithTwo(string message, params string[] args)
        {
            using var tool = new Tool();
            // A 32-byte key file exists, so the first case fails only on -e without -n and not on
            // a missing key file.
            File.WriteAllBytes(tool.PathOf("key"), new byte[32]);

            var (exit, output) = tool.Pad(args);

            Assert.Equal(2, exit);
            Assert.Contains(message, output);
        }
    }
}
