/*
 * Walks through user management in one test. An anonymous request is refused, and the admin
 * creates a member. Once signed in, the member can change his own name and password, but gets 403
 * on every admin page and on edits of other users.
 */
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace SpermAnalyzerApp.Tests
{
    public class UserTests
    {
        [Fact]
        public async Task AdminCreatesMemberWhoEditsOnlyHimself()
        {
            using var app = new App();
            Assert.Equal(HttpStatusCode.Forbidden, (await app.Post("/users", "Username", "intruder", "Password", "x", "IsSuper", "on")).StatusCode);

            await app.SignIn();
            var created = await app.Post("/users", "Username", "li", "Password", "pw", "Cname", "Li");
            Assert.Contains("\"succeed\":true", await created.Content.ReadAsStringAsync());
            // The new member is shown as user 2, while deleting user 9, which does not exist,
            // gives 404.
            Assert.Contains("姓名：Li", await app.Get("/users/2"));
            Assert.Equal(HttpStatusCode.NotFound, (await app.Post("/users/9", "_method", "DELETE")).StatusCode);
            await app.Http.GetAsync("/logout");

            Assert.Equal("/", (await app.SignIn("li", "pw")).Headers.Location.ToString());
            Assert.Contains("value=\"Li\"", await app.Get("/users/profile"));
            await app.Post("/users/2", "_method", "PUT", "Cname", "LiNew", "Password", "pw2");
            Assert.Contains("value=\"LiNew\"", await app.Get("/users/profile"));
            await app.Http.GetAsync("/logout");
            // Signing in with the new password shows that the change was saved.
            Assert.Equal("/", (await app.SignIn("li", "pw2")).Headers.Location.ToString());

            foreach (var path in new[] { "/users", "/users/1", "/users/1/edit", "/options", "/settings" })
                Assert.Equal(HttpStatusCode.Forbidden, (await app.Http.GetAsync(path)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await app.Post("/users", "Username", "x", "Password", "x")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await app.Post("/users/1", "_method", "PUT", "Cname", "x")).StatusCode);

            var deleted = await app.Post("/users/2", "_method", "DELETE");
            // Deleting his own account answers with a logout link for the page to follow.
            Assert.Contains("\"logout\":\"/logout\"", await deleted.Content.ReadAsStringAsync());
        }
    }
}
