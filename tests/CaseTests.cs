/*
 * Checks how analyzer records reach the case list and what the case pages do with them. It covers
 * import at start, on a file change and on a manual sync, the report of a failed import, paging by
 * ten with search by patient name or report id, and the report, edit and delete pages of one case.
 * Rows counts the cases on a list page by their edit links.
 */
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace SpermAnalyzerApp.Tests
{
    public class CaseTests
    {
        static int Rows(string list) => Regex.Matches(list, "/edit\"").Count;

        [Fact]
        public async Task RecordsAreImportedAtStartOnWriteAndOnSync()
        {
            // Record 1 is in the data file before the program starts, so it can only have been
            // imported at start.
            using var app = new App(records: 1);
            await app.SignIn();
            Assert.Contains("<td>R1</td>", await app.Get("/cases/list?p=0"));

            app.Record(2, "Watched");
            Assert.True(App.Eventually(() => app.Get("/cases/list?p=0").Result.Contains("Watched"), 10));

            // A later line with the same number replaces the case.
            app.Record(2, "Synced");
            // The sync endpoint answers with the bare text true.
            Assert.Equal("true", await (await app.Post("/cases/sync")).Content.ReadAsStringAsync());
            var list = await app.Get("/cases/list?p=0");
            Assert.Contains("Synced", list);
            Assert.DoesNotContain("Watched", list);
            // Record 1 and the replaced record 2: the repeated number did not add a row.
            Assert.Equal(2, Rows(list));
        }

        [Fact]
        public void AFailedImportIsReported()
        {
            using var app = new App(records: 1);
            // A line of five tab-separated fields; the test expects its import to throw, with the
            // exception showing in the captured error output.
            File.AppendAllText(app.DataFile, "2\t05/03/2021\t10:00:00\tR2\tCutShort\n");
            Assert.True(App.Eventually(() => app.Errors.ToString().Contains("Exception"), 10));
        }

        [Fact]
        public async Task RecordNumbersPastNineDoNotReimportOlderRecords()
        {
            using var app = new App(records: 12);
            await app.SignIn();
            await app.Post("/cases/2", "_method", "PUT", "PatientName", "Edited");

            app.Record(13);
            // Compared as text, 13 sorts before 2. Case 2 keeping its edited name shows that it
            // was not imported again when record 13 arrived.
            Assert.True(App.Eventually(() => app.Get("/cases/list?p=2").Result.Contains("Patient13"), 10));
            Assert.Contains("Edited", await app.Get("/cases/list?p=1"));
        }

        [Fact]
        public async Task ListPagesByTenAndSearchesByNameOrReportId()
        {
            using var app = new App(records: 12);
            await app.SignIn();
            Assert.Contains("共 2 页", await app.Get("/cases"));
            Assert.Equal(10, Rows(await app.Get("/cases/list?p=0")));
            // With 12 cases at ten per page, page 2 holds the last two, while p=3 and a missing p
            // both give 404.
            Assert.Equal(2, Rows(await app.Get("/cases/list?p=2")));
            Assert.Equal(HttpStatusCode.NotFound, (await app.Http.GetAsync("/cases/list?p=3")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await app.Http.GetAsync("/cases/list")).StatusCode);

            // Search matches part of a name: Patient1, Patient10, Patient11 and Patient12 give
            // four rows, while R11 matches a single report id.
            Assert.Equal(4, Rows(await app.Get("/cases/list?p=0&q=Patient1")));
            Assert.Equal(1, Rows(await app.Get("/cases/list?p=0&q=R11")));
            Assert.Equal(0, Rows(await app.Get("/cases/list?p=0&q=Nobody")));
        }

        [Fact]
        public async Task CaseIsReportedEditedAndDeleted()
        {
            using var app = new App(records: 1);
            await app.SignIn();
            var report = await app.Get("/cases/1");
            Assert.Contains("Patient1", report);
            Assert.Matches("<th>VOLUME</th><td>[0-9.]+</td>", report);

            var edited = await app.Post("/cases/1", "_method", "PUT", "PatientName", "Renamed");
            Assert.Contains("\"succeed\":true", await edited.Content.ReadAsStringAsync());
            Assert.Contains("value=\"Renamed\"", await app.Get("/cases/1/edit"));

            var deleted = await app.Post("/cases/1", "_method", "DELETE");
            Assert.Contains("\"succeed\":true", await deleted.Content.ReadAsStringAsync());
            Assert.Equal(0, Rows(await app.Get("/cases/list?p=0")));
        }
    }
}
