/*
 * Holds one analyzer record that OrmLite maps to a table, and counts the stored records through a
 * connection opened for each call.
 */
using System;
using System.Collections.Generic;
using ServiceStack.OrmLite;

namespace SpermAnalyzerApp.Models
{
    /// <summary>One analyzer record: a test of one patient.</summary>
    public class Case
    {
        public int Id { get; set; }
        public string IndexKey { get; set; }
        public string ReportID { get; set; }
        public string PatientName { get; set; }
        public DateTime ReportDate { get; set; }
        public Dictionary<string, dynamic> DiagnosticData { get; set; }
        /// <summary>
        /// Defaults to the local time when the object is constructed; UpdateAt has no default, so
        /// it stays DateTime.MinValue until set.
        /// </summary>
        public DateTime CreateAt { get; set; } = DateTime.Now;
        public DateTime UpdateAt { get; set; }

        public static int Sum()
        {
            using (var db = Config.OpenDbConnection())
                return (int)db.Count<Case>();
        }
    }
}
