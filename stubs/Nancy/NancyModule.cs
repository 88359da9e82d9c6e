// Stand-in for Nancy 1.x, which no registry here serves: modules, their routes, views and the
// request context.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using HandlebarsDotNet;
using Nancy.Routing;
using Nancy.Security;

namespace Nancy
{
    public abstract class NancyModule
    {
        protected NancyModule() : this("")
        {
        }

        protected NancyModule(string modulePath)
        {
            ModulePath = modulePath;
            Get = new RouteBuilder("GET", this);
            Post = new RouteBuilder("POST", this);
            Put = new RouteBuilder("PUT", this);
            Delete = new RouteBuilder("DELETE", this);
            View = new ViewRenderer(this);
        }

        public string ModulePath { get; }
        public List<Route> Routes { get; } = new List<Route>();
        public RouteBuilder Get { get; }
        public RouteBuilder Post { get; }
        public RouteBuilder Put { get; }
        public RouteBuilder Delete { get; }
        public ViewRenderer View { get; }
        public ResponseFormatter Response { get; } = new ResponseFormatter();
        public BeforePipeline Before { get; } = new BeforePipeline();
        public NancyContext Context { get; set; }
        public Request Request => Context.Request;
    }

    public class RouteBuilder
    {
        readonly string method;
        readonly NancyModule module;

        public RouteBuilder(string method, NancyModule module)
        {
            this.method = method;
            this.module = module;
        }

        public Func<dynamic, dynamic> this[string path]
        {
            set => module.Routes.Add(new Route { Description = Describe(path), Action = value });
        }

        public Func<dynamic, CancellationToken, Task<dynamic>> this[string path, bool runAsync]
        {
            set => module.Routes.Add(new Route { Description = Describe(path), AsyncAction = value });
        }

        // The full template: "cases" and "/{id}" give "/cases/{id}".
        RouteDescription Describe(string path) =>
            new RouteDescription(method, "/" + string.Join("/", new[] { module.ModulePath, path }.Select(s => s.Trim('/')).Where(s => s != "")), null);
    }

    /// <summary>Renders Views/{module path}/{name}.html, else Views/{name}.html, with Handlebars.</summary>
    public class ViewRenderer
    {
        /// <summary>
        /// Templates are compiled with Handlebars and cached for the life of the process, while
        /// Nancy hands a view to the engine registered for its file extension.
        /// </summary>
        static readonly ConcurrentDictionary<string, HandlebarsTemplate<object, object>> templates =
            new ConcurrentDictionary<string, HandlebarsTemplate<object, object>>();
        readonly NancyModule module;

        public ViewRenderer(NancyModule module)
        {
            this.module = module;
        }

        public Response this[string name] => this[name, null];

        /// <summary>
        /// Nancy's View indexer gives a Negotiator, not a Response.
        /// </summary>
        public Response this[string name, object model]
        {
            get
            {
                var template = templates.GetOrAdd(Path.Combine(module.ModulePath.Trim('/'), name), key =>
                {
                    var views = Path.Combine(AppContext.BaseDirectory, "Views");
                    var file = Path.Combine(views, key + ".html");
                    if (!File.Exists(file))
                        file = Path.Combine(views, name + ".html");
                    return Handlebars.Compile(File.ReadAllText(file));
                });
                return template(model is DynamicDictionary values ? new Dictionary<string, object>(values) : model);
            }
        }
    }

    public class NancyContext
    {
        public Request Request { get; set; }
        public Response Response { get; set; }
        public IUserIdentity CurrentUser { get; set; }
        public Route ResolvedRoute { get; set; }
    }

    public class Request
    {
        public string Method { get; set; }
        public string Path { get; set; }
        /// <summary>The path and query string.</summary>
        public string Url { get; set; }
        public dynamic Query { get; set; }
        public dynamic Form { get; set; }
        /// <summary>
        /// Nancy's Request.Cookies is a dictionary from cookie names to values; here it is a
        /// CookieCollection from .NET.
        /// </summary>
        public CookieCollection Cookies { get; set; }
    }

    /// <summary>Hooks run in order until one answers.</summary>
    public class BeforePipeline
    {
        readonly List<Func<NancyContext, Response>> items = new List<Func<NancyContext, Response>>();

        public void AddItemToEndOfPipeline(Func<NancyContext, Response> item) => items.Add(item);

        public Response Invoke(NancyContext context) => items.Select(item => item(context)).FirstOrDefault(response => response != null);
    }

    public class AfterPipeline
    {
        readonly List<Action<NancyContext>> items = new List<Action<NancyContext>>();

        public void AddItemToEndOfPipeline(Action<NancyContext> item) => items.Add(item);

        public void Invoke(NancyContext context) => items.ForEach(item => item(context));
    }
}

namespace Nancy.Routing
{
    public class RouteDescription
    {
        public RouteDescription(string method, string path, Func<NancyContext, bool> condition)
        {
            Method = method;
            Path = path;
            Condition = condition;
        }

        public string Method { get; }
        public string Path { get; }
        public Func<NancyContext, bool> Condition { get; }
    }

    public class Route
    {
        public RouteDescription Description { get; set; }
        public Func<dynamic, dynamic> Action { get; set; }
        public Func<dynamic, CancellationToken, Task<dynamic>> AsyncAction { get; set; }
    }
}
