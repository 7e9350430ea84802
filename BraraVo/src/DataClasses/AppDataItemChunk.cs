/*
 * A SQLite row holding one downloaded piece of an app data item; download progress counts these
 * rows by AppDataID and Version.
 */
using SQLite;
using System;

namespace BraraVo.DataClasses
{
    class AppDataItemChunk
    {
        [PrimaryKey, NotNull]
        public string Key { get; set; }

        [NotNull]
        public string AppDataID { get; set; }

        public byte[] Data { get; set; }

        [NotNull]
        public int StartPos { get; set; }

        [NotNull]
        public int Version { get; set; }
    }
}
