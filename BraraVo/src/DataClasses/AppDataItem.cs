/*
 * A SQLite row holding one app data item by ID; an empty Data blob means its content is read from
 * a platform file instead.
 */
using SQLite;
using System;

namespace BraraVo.DataClasses
{
    class AppDataItem
    {
        [PrimaryKey]
        public string AppDataID { get; set; }

        [NotNull]
        public int Version { get; set; }

        [NotNull]
        public byte[] Data { get; set; }

        [NotNull]
        public bool IsUserSpecific { get; set; }

        public string OriginalFileName { get; set; }
    }
}
