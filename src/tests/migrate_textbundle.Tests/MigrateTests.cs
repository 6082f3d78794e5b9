/*
 * Tests the migration program end to end: each test instance copies the built program into a fresh
 * temporary tool/ folder beside an empty gmaps/ folder, seeds gmaps/ with files, runs the program
 * as a child process and then checks the files it leaves and its console output. The constructor
 * creates that tree and Dispose deletes it. The write, read and exists helpers resolve paths
 * relative to gmaps/.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace migrate_textbundle.Tests {
    // Runs the built program from a tool/ folder beside a gmaps/ folder, as its users do.
    public class MigrateTests : IDisposable {
        /// <summary>
        /// A new GUID-named root per test instance keeps tests from sharing or clashing over
        /// folders.
        /// </summary>
        string rootDir;
        string gmapsDir;

        public MigrateTests () {
            rootDir = Path.Combine (Path.GetTempPath (), "migrate_textbundle_" + Guid.NewGuid ().ToString ("N"));
            gmapsDir = Path.Combine (rootDir, "gmaps");
            string toolDir = Path.Combine (rootDir, "tool");
            Directory.CreateDirectory (gmapsDir);
            Directory.CreateDirectory (toolDir);
            // Files with the program's name prefix are copied so its build files travel with it;
            // names containing ".Tests." are skipped so the test assembly stays behind.
            foreach (string f in Directory.GetFiles (AppContext.BaseDirectory, "migrate_textbundle*")) {
                if (!f.Contains (".Tests.")) {
                    File.Copy (f, Path.Combine (toolDir, Path.GetFileName (f)));
                }
            }
        }

        public void Dispose () {
            // A recursive delete removes the seeded files and everything the program produced.
            Directory.Delete (rootDir, true);
        }

        void write (string relativePath, string content) {
            string fullpath = Path.Combine (gmapsDir, relativePath);
            // Missing parent folders are created first, so "sub/b.md" creates gmaps/sub before the
            // file is written.
            Directory.CreateDirectory (Path.GetDirectoryName (fullpath));
            File.WriteAllText (fullpath, content);
        }

        string read (string relativePath) {
            return File.ReadAllText (Path.Combine (gmapsDir, relativePath));
        }

        bool exists (string relativePath) {
            return File.Exists (Path.Combine (gmapsDir, relativePath));
        }

        // Standard input is redirected, so the closing ReadKey throws once the work is done.
        string runProgram () {
            ProcessStartInfo psi = new ProcessStartInfo (Path.Combine (rootDir, "tool", "migrate_textbundle"));
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // The program prints non-ASCII progress text, so stdout is decoded as UTF-8 for the
            // exact-string asserts.
            psi.StandardOutputEncoding = Encoding.UTF8;
            using (Process p = Process.Start (psi)) {
                // Stderr drains asynchronously while stdout is read to the end, so neither pipe
                // can fill and stall the child. The error text is awaited and then discarded.
                Task<string> errors = p.StandardError.ReadToEndAsync ();
                string output = p.StandardOutput.ReadToEnd ();
                p.WaitForExit ();
                errors.Wait ();
                return output;
            }
        }

        [Fact]
        public void migratesMapsInAllFoldersButExcludedOnes () {
            write ("a.md", "# a\r\nline\r\n");
            write ("sub/b.md", "# b\r\n");
            // Files under atts/ and .git/ must stay untouched, so those folders are evidently
            // skipped.
            write ("atts/note.md", "attachment");
            write (".git/x.md", "git");

            string output = runProgram ();

            Assert.Equal ("# a\r\nline\r\n", read ("a.textbundle/text.md"));
            Assert.Equal ("# b\r\n", read ("sub/b.textbundle/text.md"));
            foreach (string tbd in new string[] { "a.textbundle", "sub/b.textbundle" }) {
                Assert.Equal ("{}", read (tbd + "/info.json"));
                Assert.True (exists (tbd + "/assets/.keep"));
            }
            Assert.False (exists ("a.md"));
            Assert.False (exists ("sub/b.md"));
            Assert.True (exists ("atts/note.md"));
            Assert.True (exists (".git/x.md"));
            // One progress line with the full source path is expected for each migrated file.
            Assert.Contains ("正在处理文件：" + Path.Combine (gmapsDir, "a.md") + "，已完成", output);
            Assert.Contains ("正在处理文件：" + Path.Combine (gmapsDir, "sub", "b.md") + "，已完成", output);
            Assert.Contains ("迁移完成，用时：", output);
        }

        [Fact]
        public void copiesLinkedImagesAndAttachmentsIntoAssets () {
            write ("imgs/p.png", "png");
            write ("atts/d.pdf", "pdf");
            write ("m.md", "![p](./p.png)\r\n[d](./d.pdf)\r\n[x](./missing.txt)\r\n");

            string output = runProgram ();

            // Links become assets/ paths and CRLF line endings become LF. The missing target is
            // still rewritten but is not copied.
            Assert.Equal ("![p](assets/p.png)\n[d](assets/d.pdf)\n[x](assets/missing.txt)\n", read ("m.textbundle/text.md"));
            Assert.Equal ("png", read ("m.textbundle/assets/p.png"));
            Assert.Equal ("pdf", read ("m.textbundle/assets/d.pdf"));
            Assert.False (exists ("m.textbundle/assets/missing.txt"));
            Assert.Contains ("迁移完成，用时：", output);
        }

        [Fact]
        public void topsUpExistingBundlesWithoutMigratingThemAgain () {
            // An existing bundle only gains assets/.keep; its text keeps its original links and
            // line endings.
            write ("old.textbundle/text.md", "![p](./p.png)\r\n");

            runProgram ();

            Assert.True (exists ("old.textbundle/assets/.keep"));
            Assert.Equal ("![p](./p.png)\r\n", read ("old.textbundle/text.md"));
        }
    }
}
