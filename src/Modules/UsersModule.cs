/*
 * Serves the users pages and JSON endpoints under the users base path. It reads and writes User
 * rows through OrmLite connections opened from Config for each request. A Before-pipeline hook
 * runs ahead of every handler and rejects with 403 any request whose resolved route matches a
 * listed method/path pair, unless the caller holds the Admin claim. Read handlers fill the dynamic
 * parameters bag and render a view. Write handlers bind form data onto a User, store it, and
 * return the same bag serialized as JSON with succeed and alert fields.
 */
using System.Collections.Generic;
using Nancy;
using Nancy.Routing;
using Nancy.Security;
using Nancy.ModelBinding;
using ServiceStack;
using ServiceStack.OrmLite;
using SpermAnalyzerApp.Models;

namespace SpermAnalyzerApp.Modules
{
    public class UsersModule : BaseModule
    {
        /// <summary>
        /// Property names that BindTo skips, so form input never sets the primary key. New rows get
        /// their Id from the insert, and updates keep the Id of the loaded row.
        /// </summary>
        private string[] Blacklist = {"Id"};
        /// <summary>
        /// Method/path pairs checked by the Before hook. A route matches only when both the HTTP
        /// method and the route description's path text are equal.
        /// </summary>
        private List<RouteDescription> claimRoutes = new List<RouteDescription> {
            new RouteDescription("GET", "/users", null),
            new RouteDescription("GET", "/users/{id}", null),
            new RouteDescription("GET", "/users/new", null),
            new RouteDescription("POST", "/users", null)
        };

        public UsersModule() : base("users")
        {
            // Returning null lets Nancy go on to the route handler, while returning a status code
            // ends the request with that code.
            Before.AddItemToEndOfPipeline((ctx) => {
                var route = ctx.ResolvedRoute.Description;
                if (claimRoutes.Find(x => x.Method == route.Method && x.Path == route.Path) != null) {
                    if (!Context.CurrentUser.HasAnyClaim(new[] { "Admin" }))
                        return HttpStatusCode.Forbidden;
                }
                return null;
            });

            Get["/"] = parameters => {
                using (var db = Config.OpenDbConnection()) {
                    parameters.Users = db.Select<User>(q => {
                        return q.OrderBy(x => x.Id);
                    });
                }
                return View["index", parameters];
            };

            Get["/profile"] = parameters => {
                User user;
                using (var db = Config.OpenDbConnection()) {
                    // Looks the row up by the signed-in user name rather than by an id from the
                    // URL, so this route serves the caller's own record.
                    user = db.Single<User>(x => x.Username == Context.CurrentUser.UserName);
                    parameters.User = user;
                }
                if (user == null) return HttpStatusCode.NotFound;
                parameters.CurrentUser = Context.CurrentUser;
                // Reuses the edit view and passes IsProfileRoute so the view can tell this case
                // apart from the /{id}/edit route.
                parameters.IsProfileRoute = true;
				return View["edit", parameters];
            };

            Get["/{id}"] = parameters => {
                int id = (int)parameters.id;
                using (var db = Config.OpenDbConnection()) {
                    parameters.User = db.SingleById<User>(id);
                }

                if (parameters.User == null) return HttpStatusCode.NotFound;
                return View["show", parameters];
            };

            Get["/new"] = parameters => {
                parameters.User = new User();
                return View["new", parameters];
            };

			Get["/{id}/edit"] = parameters => {
                int id = (int)parameters.id;
				User user;
                using (var db = Config.OpenDbConnection()) {
                    user = db.SingleById<User>(id);
                    parameters.User = user;
                }

                if (user == null) return HttpStatusCode.NotFound;
                // Admins may edit any user; other callers may edit only the row whose Username
                // equals their own user name.
                if (!Context.CurrentUser.HasAnyClaim(new[] { "Admin" }) && user.Username != Context.CurrentUser.UserName)
                    return HttpStatusCode.Forbidden;

                parameters.CurrentUser = Context.CurrentUser;
				return View["edit", parameters];
			};


            Post["/"] = parameters => {
                long result = 0;
                using (var db = Config.OpenDbConnection()) {
                    var user = new User();
                    this.BindTo(user, Blacklist);
                    // Replaces the bound plain password with its hash before the insert, so the
                    // hashed form is what gets stored.
                    user.Password = UserMapper.HashPassword(user.Password);
                    result = db.Insert(user);
                }
                // Any positive value returned by Insert counts as success, and 0 yields the
                // failure alert.
                if (result > 0) {
                    parameters.succeed = true;
                    parameters.alert = $"新建用户成功！";
				} else {
                    parameters.succeed = false;
                    parameters.alert = $"新建用户失败！请再次尝试。";
                }
                return DynamicJson.Serialize(parameters);
            };

            Put["/{id}"] = parameters => {
                int id = (int)parameters.id;
                int result = 0;
                User user;
                using (var db = Config.OpenDbConnection()) {
                    user = db.SingleById<User>(id);
                    // Binding and the update run only when the row exists and the caller is
                    // allowed. Otherwise result stays 0 and the checks below choose the response.
                    if (user != null && (Context.CurrentUser.HasAnyClaim(new[] { "Admin" }) || user.Username == Context.CurrentUser.UserName)) {
                        this.BindTo(user, Blacklist);
                        // An empty password field keeps the stored one.
                        if (!string.IsNullOrEmpty((string)Request.Form.Password))
                            user.Password = UserMapper.HashPassword(user.Password);
                        result = db.Update(user);
                    }
                }

                // Repeats the access rule after the connection is closed: a missing row becomes
                // 404 and a denied caller becomes 403, both ahead of the success check.
                if (user == null) return HttpStatusCode.NotFound;
                if (!Context.CurrentUser.HasAnyClaim(new[] { "Admin" }) && user.Username != Context.CurrentUser.UserName)
                    return HttpStatusCode.Forbidden;

                if (result > 0) {
                    parameters.succeed = true;
                    parameters.alert = $"更新用户成功！";
                } else {
                    parameters.succeed = false;
                    parameters.alert = $"更新用户失败！请再次尝试。";
                }
                return DynamicJson.Serialize(parameters);
            };

            Delete["/{id}"] = parameters => {
                int id = (int)parameters.id;
                int result = 0;
                using (var db = Config.OpenDbConnection()) {
					var user = db.SingleById<User>(id);
					if (user == null) return HttpStatusCode.NotFound;
					if (user.Username != Context.CurrentUser.UserName) {
						if (!Context.CurrentUser.HasAnyClaim(new[] { "Admin" }))
							return HttpStatusCode.Forbidden;
					}

                    // When users delete their own account, the response carries a /logout path so
                    // the client can end the session; for any other account it is null.
                    parameters.logout = user.Username == Context.CurrentUser.UserName ? "/logout" : null;
                    // DeleteById returns the number of rows removed, so 1 leads to the success
                    // alert and 0 to the failure alert.
                    result = db.DeleteById<User>(id);
                }
                if (result > 0) {
                    parameters.succeed = true;
                    parameters.alert = $"删除用户成功！";
				} else {
                    parameters.succeed = false;
                    parameters.alert = $"删除用户失败！";
                }
                return DynamicJson.Serialize(parameters);
            };
        }
    }
}
