/*
 * Handles form-based sign-in and sign-out for the web app. A GET on the login page echoes an error
 * or info query value into the view model. A POST checks the submitted credentials through
 * UserMapper and either redirects back with an error or issues the Nancy forms-auth cookie. Logout
 * clears that cookie and returns to the login page with an info flag.
 */
using Nancy;
using Nancy.Authentication.Forms;
using Nancy.Extensions;
using Nancy.ModelBinding;
using SpermAnalyzerApp.Models;
using System;

namespace SpermAnalyzerApp.Modules
{
    public class LoginModule : NancyModule
    {
        public LoginModule()
        {
            Get["/login"] = parameters =>
            {
                // Error takes precedence, so when both error and info are in the query only the
                // error reaches the view.
                if (Request.Query.error != null)
                {
                    parameters.Error = Request.Query.error;
                }
                else if (Request.Query.info != null)
                {
                    parameters.Info = Request.Query.info;
                }
                return View["login", parameters];
            };

            // The info=logout value comes back through the GET handler above, which puts it into
            // parameters.Info for the view.
            Get["/logout"] = _ => this.LogoutAndRedirect("~/login?info=logout");

            Post["/login"] = parameters =>
            {
                // ValidateUser yields null when the credentials are rejected; otherwise its Guid
                // becomes the identity stored by forms authentication.
                Guid? userGuid = UserMapper.ValidateUser((string)Request.Form.Username, (string)Request.Form.Password);

                if (userGuid == null)
                {
                    // The typed username is passed back in the query so the login view can receive
                    // it.
                    return Context.GetRedirect("~/login?error=failed&username=" + (string)Request.Form.Username);
                }

                DateTime? expiry = null;

                // Without RememberMe the expiry stays null, which gives a session cookie; with it
                // the login lasts seven days from now.
                if (Request.Form.RememberMe.HasValue)
                {
                    expiry = DateTime.Now.AddDays(7);
                }

                return this.LoginAndRedirect(userGuid.Value, expiry, "/");
            };
        }
    }
}
