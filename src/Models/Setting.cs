using System;
using System.Collections.Generic;
using System.Linq;
using ServiceStack;
using ServiceStack.OrmLite;

namespace SpermAnalyzerApp.Models
{
    /// <summary>The one settings row; Instance is shared by the whole program.</summary>
    public class Setting
    {
        public static Setting Instance { get; } = new Setting();

        /// <summary>Data field name to its column in the data file's header; not stored.</summary>
        public static Dictionary<string, int> DataMapping { get; } = new Dictionary<string, int>();

        public int Id { get; set; }
        public string DataPath { get; set; }
        public string DataIndexKey { get; set; }
        public string DataIndexLastValue { get; set; }
        public Dictionary<string, Type> DataMappingKeys { get; set; }
        public DateTime DataLastWriteAt { get; set; }
        public DateTime DataLastBackupAt { get; set; }

        /// <summary>Takes the stored row, or stores the defaults when there is none.</summary>
        public void Initialize(Setting defaults)
        {
            using (var db = Config.OpenDbConnection())
            {
                var stored = db.Select<Setting>().FirstOrDefault();
                this.PopulateWith(stored ?? defaults);
                if (stored == null)
                    db.Save(this);
            }
        }

        public void Save()
        {
            using (var db = Config.OpenDbConnection())
                db.Save(this);
        }
    }
}
