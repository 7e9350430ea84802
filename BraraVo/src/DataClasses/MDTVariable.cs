/*
 * A name/value settings table, used for the stored user name and DBVersion.
 */
using SQLite;

namespace BraraVo.DataClasses
{
    class MDTVariable
    {
        [PrimaryKey]
        public string Name { get; set; }

        public string Value { get; set; }

        public MDTVariable()
        { }
    }
}
