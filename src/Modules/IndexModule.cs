using Nancy;
using Nancy.Diagnostics;
using Nancy.Security;
using Nancy.Responses;

namespace SpermAnalyzerApp.Modules
{
    /// <summary>
    /// Serves the index view at the root route to authenticated requests only.
    /// </summary>
    public class IndexModule : BaseModule
    {
        public IndexModule()
            : base()
        {
            // The check covers every route that this module defines.
            this.RequiresAuthentication();
            Get["/"] = parameters =>
            {
                return View["index"];
            };
        }
    }
}
