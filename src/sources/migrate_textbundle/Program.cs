/*
 * Builds the configuration from the executable's location and runs one migration.
 */
using System.IO;
using System.Diagnostics;

namespace migrate_textbundle {
    public class Program {
        public static void Main (string[] args) {
            FileInfo fi = new FileInfo (Process.GetCurrentProcess ().MainModule.FileName);
            // The root is "gmaps" next to the executable's folder, so an executable in /x/bin
            // gives /x/gmaps.
            string mapsRootDir = Path.Combine (fi.Directory.Parent.FullName, "gmaps");
            string attsDir = Path.Combine (mapsRootDir, "atts");
            string imgsDir = Path.Combine (mapsRootDir, "imgs");
            string gitDir = Path.Combine (mapsRootDir, ".git");
            Config config = new Config ();
            config.mapsRootDir = mapsRootDir;
            config.attsDir = attsDir;
            config.imgsDir = imgsDir;
            // Attachment, image and git folders are skipped when the scan looks for .md files.
            config.excludeDirFullpaths = new string[] { attsDir, imgsDir, gitDir };
            Biz biz = new Biz (config);
            biz.handle ();
        }
    }
}
