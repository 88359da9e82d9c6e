/*
 * Checks sign-in and sign-out against a fresh program, and the scheduled backup of the data file.
 * A successful sign-in answers 303 with one _ncfa cookie and a redirect to the page given in r, or
 * to / when r is absent; a failure redirects back to the login page with the error and user name.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace SpermAnalyzerApp.Tests
{
    public class SignInTests
    {
        [Fact]
        public async Task StartSeedsDatabaseAndAdminSignsIn()
        {
            using var app = new App();
            Assert.True(File.Exists(Path.Combine(app.Dir, "SpermAnalyzer.sqlite")));
            Assert.True(Directory.Exists(Path.Combine(app.Dir, "data")));
            // The seeded admin password must not appear as plain text anywhere in the database
            // file.
            Assert.DoesNotContain("123456", File.ReadAllText(Path.Combine(app.Dir, "SpermAnalyzer.sqlite")));

            var response = await app.SignIn();
            Assert.Equal(HttpStatusCode.SeeOther, response.StatusCode);
            Assert.Equal("/", response.Headers.Location.ToString());
            Assert.StartsWith("_ncfa=", response.Headers.GetValues("Set-Cookie").Single());
        }

        [Fact]
        public async Task FailedSignInShowsMessageAndSignOutEndsTheSession()
        {
            using var app = new App();
            var failed = await app.SignIn("admin", "wrong");
            Assert.Equal("/login?error=failed&username=admin", failed.Headers.Location.ToString());
            Assert.Contains("用户名或密码错误", await app.Get(failed.Headers.Location.ToString()));

            var signedIn = await app.Post("/login?r=%2Fcases", "Username", "admin", "Password", "123456", "RememberMe", "on");
            Assert.Equal("/cases", signedIn.Headers.Location.ToString());
            // With RememberMe the cookie carries an expiry, so it outlives the browser session.
            Assert.Contains("expires=", signedIn.Headers.GetValues("Set-Cookie").Single());
            Assert.Contains("href=\"/logout\"", await app.Get("/"));

            Assert.Equal("/login?info=logout", (await app.Http.GetAsync("/logout")).Headers.Location.ToString());
            // After logout the session is gone, and the home page redirects to sign-in with itself
            // as the return path.
            Assert.Equal("/login?r=%2F", (await app.Http.GetAsync("/")).Headers.Location.ToString());
        }
    }

    public class BackupTests
    {
        [Fact]
        public void ScheduledTaskAppendsDataFileToBackupAndEmptiesIt()
        {
            using var app = new App(records: 2);
            var backup = Path.Combine(app.Dir, "data", "Backup_HUMAN.DBS");
            // The two records plus a header line move into the backup file and the data file is
            // left empty; the scheduled task gets up to 100 seconds.
            Assert.True(App.Eventually(() => File.ReadAllLines(backup).Length == 3 && new FileInfo(app.DataFile).Length == 0, 100));
            Assert.StartsWith("SERIAL_NUMBER\t", File.ReadAllLines(backup)[0]);
        }
    }
}
