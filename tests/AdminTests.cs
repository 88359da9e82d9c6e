/*
 * Drives the running program as the signed-in admin through its option, settings and export pages.
 * It checks that option weights move within fixed bounds, that a newly saved data path is watched
 * for records, and that the CSV export holds every case and answers 404 once no case is left.
 */
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace SpermAnalyzerApp.Tests
{
    public class AdminTests
    {
        [Fact]
        public async Task OptionsAreAddedReorderedWithinBoundsAndDeleted()
        {
            using var app = new App();
            await app.SignIn();
            await app.Post("/options", "FieldKey", "ReportID", "FieldValue", "Low", "FieldWeight", "0");
            await app.Post("/options", "FieldKey", "ReportID", "FieldValue", "Mid", "FieldWeight", "1");
            await app.Post("/options", "FieldKey", "ReportID", "FieldValue", "Top", "FieldWeight", "10000");
            async Task<string> Options() => string.Join(",", Regex.Matches(await app.Get("/options/list?field=ReportID"),
                "<td>(\\w+)</td><td>(\\d+)</td>").Select(m => m.Groups[1].Value + ":" + m.Groups[2].Value));

            // Options get Ids 1 to 3 in the order posted. Moving Low (weight 0) down and Top
            // (weight 10000) up leaves both weights unchanged, so 0 and 10000 act as the bounds.
            await app.Post("/options/1/down", "_method", "PUT");
            await app.Post("/options/3/up", "_method", "PUT");
            Assert.Equal("Top:10000,Mid:1,Low:0", await Options());

            // Two moves up raise Low from 0 to 2. The list is sorted by weight, highest first, so
            // Low now comes before Mid, and deleting Top leaves these two.
            await app.Post("/options/1/up", "_method", "PUT");
            await app.Post("/options/1/up", "_method", "PUT");
            await app.Post("/options/3", "_method", "DELETE");
            Assert.Equal("Low:2,Mid:1", await Options());
        }

        [Fact]
        public async Task SavedDataPathIsWatched()
        {
            using var app = new App();
            await app.SignIn();
            var saved = await app.Post("/settings", "_method", "PUT", "DataPath", "other/NEW.DBS");
            Assert.Contains("\"succeed\":true", await saved.Content.ReadAsStringAsync());
            Assert.Contains("value=\"other/NEW.DBS\"", await app.Get("/settings"));

            // The path was saved as a relative path, and the record is written under the test
            // directory, which is the program's working directory.
            app.Record(1, "Moved", "other/NEW.DBS");
            Assert.True(App.Eventually(() => app.Get("/cases/list?p=0").Result.Contains("Moved"), 10));
        }

        [Fact]
        public async Task ExportGivesEveryCaseAsCsvAnd404WhenThereIsNone()
        {
            using var app = new App(records: 2);
            await app.SignIn();
            var export = await app.Http.GetAsync("/settings/export");
            Assert.Equal("attachment", export.Content.Headers.ContentDisposition.DispositionType);
            var lines = (await export.Content.ReadAsStringAsync()).Trim().Split('\n');
            // One header line plus one line for each of the two cases.
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("Id,IndexKey,ReportID,PatientName", lines[0]);

            await app.Post("/cases/1", "_method", "DELETE");
            await app.Post("/cases/2", "_method", "DELETE");
            Assert.Equal(HttpStatusCode.NotFound, (await app.Http.GetAsync("/settings/export")).StatusCode);
        }
    }
}
