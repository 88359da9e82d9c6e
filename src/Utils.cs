/*
 * Exports every Case row from the OrmLite database as CSV. The synchronous helper loads the whole
 * table, converts it with ServiceStack's ToCsv and encodes the text. The async wrapper runs that
 * on a background task and wraps the bytes in a stream.
 */
using Nancy;
using ServiceStack.OrmLite;
using SpermAnalyzerApp.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ServiceStack;

namespace SpermAnalyzerApp
{
    public class Utils
    {
        private static byte[] CaseSaveToCSV()
        {
            // Force properties getter to call for query projection
            typeof(Case).GetProperties();
            List<Case> cases;
            using (var db = Config.OpenDbConnection())
            {
                cases = db.Select<Case>();
            }
            // Returning null here lets the async wrapper hand back a null stream instead of an
            // empty CSV.
            if (cases.Count() == 0)  // No data now
            {
                return null;
            }
            string csvText = ServiceStack.StringExtensions.ToCsv(cases);
            // Encoding.Default uses the machine's ANSI code page rather than UTF-8, so the bytes
            // depend on the system locale.
            return Encoding.Default.GetBytes(csvText);
        }
        public static Task<Stream> CaseSaveToCSVAsync()
        {
            return TaskEx.Run<Stream>(() =>
            {
                byte[] bytes = CaseSaveToCSV();
                // Callers must check for null, which means no Case rows exist.
                return bytes == null ? null : new MemoryStream(bytes);
            });
        }
    }
}
