/*
 * A SQLite row tracking one optional app data item: the version held, the version offered with its
 * size and chunk count, and whether the offered one is to be downloaded.
 */
using SQLite;

namespace BraraVo.DataClasses
{
    class OptionalAppDataItem
    {
        [PrimaryKey]
        public string AppDataID { get; set; }

        public string Description { get; set; }

        [NotNull]
        public int CurrentVersion { get; set; }

        [NotNull]
        public int NewVersion { get; set; }

        [NotNull]
        public int NewVersionSize { get; set; }

        [NotNull]
        public int NewVersionDownloadChunks { get; set; }

        [NotNull]
        public bool DownloadNew { get; set; }
    }
}
