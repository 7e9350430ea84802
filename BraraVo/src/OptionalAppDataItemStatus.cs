/*
 * A public copy of an optional app data row, built by the internal constructor from the database
 * row; it carries IDs, description, versions and size but neither the download flag nor the chunk
 * count.
 */
using BraraVo.DataClasses;

namespace BraraVo
{
    public class OptionalAppDataItemStatus
    {
        public string AppDataID { get; set; }
        public string Description { get; set; }
        public int CurrentVersion { get; set; }
        public int NewVersion { get; set; }
        public int NewVersionSize { get; set; }

		public OptionalAppDataItemStatus()
		{ }

		internal OptionalAppDataItemStatus(OptionalAppDataItem dbitem)
        {
            this.AppDataID = dbitem.AppDataID;
            this.Description = dbitem.Description;
            this.CurrentVersion = dbitem.CurrentVersion;
            this.NewVersion = dbitem.NewVersion;
            this.NewVersionSize = dbitem.NewVersionSize;
        }
	}

}
