/*
 * Converts each Markdown file under a root directory into a TextBundle folder. handle first
 * collects every .md path through the recursive getAllMapFullpaths, then for each one builds a
 * sibling "<name>.textbundle" folder with assets/.keep and an info.json of "{}", and moves the
 * file in as text.md. After that, handleAtts rewrites the file's "./" links to "assets/" and
 * copies the linked files in. The whole list is gathered before any file is moved, so a moved
 * text.md is not picked up again during the same run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace migrate_textbundle {
    public class Biz {
        Config config;

        public Biz (Config config) {
            this.config = config;
        }

        public void handle () {
            long start = DateTime.Now.Ticks;
            Console.WriteLine ("开始进行迁移，导图根目录为：" + this.config.mapsRootDir);

            List<string> mapFilesFullpath = new List<string> ();
            getAllMapFullpaths (config.mapsRootDir, mapFilesFullpath);
            foreach (string mapFileFullpath in mapFilesFullpath) {
                Console.Write ("正在处理文件：" + mapFileFullpath);
                FileInfo fi = new FileInfo (mapFileFullpath);
                // Strips the ".md" suffix, so "note.md" becomes "note.textbundle" in the same
                // directory.
                string tbdDirName = fi.Name.Substring (0, fi.Name.Length - ".md".Length) + ".textbundle";
                string tbdFullpath = Path.Combine (fi.Directory.FullName, tbdDirName);
                string assetsDirFullpath = Path.Combine (tbdFullpath, "assets");
                string txtMdFullpath = Path.Combine (tbdFullpath, "text.md");
                string infoFullpath = Path.Combine (tbdFullpath, "info.json");
                Directory.CreateDirectory (tbdFullpath);
                Directory.CreateDirectory (assetsDirFullpath);
                string assetsKeepFullpath = Path.Combine (assetsDirFullpath, ".keep");
                if (!File.Exists (assetsKeepFullpath)) {
                    File.Create (assetsKeepFullpath).Close ();
                }
                File.WriteAllBytes (infoFullpath, Encoding.UTF8.GetBytes ("{}"));
                // File.Move throws if text.md already exists, which stops the run at this file.
                File.Move (mapFileFullpath, txtMdFullpath);
                handleAtts (txtMdFullpath, assetsDirFullpath);
                Console.WriteLine ("，已完成");
            }
            long end = DateTime.Now.Ticks;
            // Integer division truncates, so 2.9 seconds of ticks prints as 2.
            Console.WriteLine (string.Format ("迁移完成，用时：{0}秒", (end - start) / TimeSpan.TicksPerSecond));
            // Waits for a key press so the console window stays open.
            Console.ReadKey ();
        }

        void handleAtts (string mdFullpath, string assetsDir) {
            string mdContent = File.ReadAllText (mdFullpath, Encoding.UTF8);
            bool changed = false;
            // Group 1 is an optional "!" that marks an image, and group 3 is the filename after
            // "./". For example, "![x](./a.png)" gives "!" and "a.png".
            Regex attLinkRegex = new Regex (@"([!]?)\[(.*?)\][(][.][/](.+?)[)]");
            foreach (Match m in attLinkRegex.Matches (mdContent)) {
                string attLink = m.Value;
                bool isImgAttach = "!" == m.Groups [1].Value;
                string attFilename = m.Groups [3].Value;
                // Images are looked up in imgsDir and other links in attsDir.
                string attFullpath = Path.Combine (isImgAttach ? config.imgsDir : config.attsDir, attFilename);
                // The copy is skipped when the source is missing or the asset is already there, so
                // a rerun does not throw on an existing file.
                if (File.Exists (attFullpath) && !File.Exists (Path.Combine (assetsDir, attFilename))) {
                    File.Copy (attFullpath, Path.Combine (assetsDir, attFilename));
                }
                string attLinkNew = attLink.Replace ("](./", "](assets/");
                // Replace rewrites every copy of the same link at once, so a repeated match later
                // finds nothing left to replace.
                mdContent = mdContent.Replace (attLink, attLinkNew);
                changed = true;
            }
            // Only rewritten files are saved, and carriage returns are removed then, turning CRLF
            // line endings into LF.
            if (changed) {
                while (mdContent.Contains ("\r")) {
                    mdContent = mdContent.Replace ("\r", "");
                }
                File.WriteAllBytes (mdFullpath, Encoding.UTF8.GetBytes (mdContent));
            }
        }

        void getAllMapFullpaths (string currDir, List<string> mapFiles) {
            string[] files = Directory.GetFiles (currDir);
            foreach (string f in files) {
                if (f.EndsWith (".md")) {
                    mapFiles.Add (f);
                }
            }
            string[] dirsInCurr = Directory.GetDirectories (currDir);
            foreach (string d in dirsInCurr) {
                bool continueCheck = true;
                foreach (string excludeDirFullpath in config.excludeDirFullpaths) {
                    // This is an exact string comparison, so an excluded path must have the same
                    // form as the paths that Directory.GetDirectories returns.
                    if (excludeDirFullpath == d) {
                        continueCheck = false;
                        break;
                    }
                }
                // Existing bundles are not searched for .md files; they only get their
                // assets/.keep ensured.
                if (d.EndsWith(".textbundle")) {
                    string assetsDirFullpath = Path.Combine(d, "assets");
                    if (!Directory.Exists(assetsDirFullpath)) {
                        Directory.CreateDirectory(assetsDirFullpath);
                    }
                    string assetsKeepFullpath = Path.Combine(assetsDirFullpath, ".keep");
                    if (!File.Exists(assetsKeepFullpath)) {
                        File.Create(assetsKeepFullpath).Close();
                    }
                    continueCheck = false;
                }
                if (continueCheck) {
                    getAllMapFullpaths (d, mapFiles);
                }
            }
        }
    }
}
