/*
 * These are the directories the migration scans, excludes and copies linked files from.
 */
namespace migrate_textbundle {
    public class Config {
        public string mapsRootDir { get; set; }
        public string attsDir { get; set; }
        public string imgsDir { get; set; }
        public string[] excludeDirFullpaths { get; set; }
    }
}
