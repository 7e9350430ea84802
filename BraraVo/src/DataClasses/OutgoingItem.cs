/*
 * A SQLite row queuing one upload whose bytes are saved through the platform under its ID; rows
 * with an UploadKey are handed out before rows without one.
 */
using SQLite;
using System;

namespace BraraVo.DataClasses
{
    class OutgoingItem
    {
        [PrimaryKey, NotNull]
        public Guid ID { get; set; }

        [NotNull]
        public string DataHash { get; set; }

        [NotNull]
        public int DataLength { get; set; }

        [NotNull]
        public string ApplicationIdentifier { get; set; }

        public string UploadKey { get; set; }

        public DateTime DateAdded { get; set; }
    }
}
