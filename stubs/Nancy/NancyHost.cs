// Stand-in for Nancy.Hosting.Self, which no registry here serves: serves the bootstrapper's
// modules over .NET's HttpListener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Nancy.Bootstrapper;
using Nancy.Routing;
using Nancy.TinyIoc;
using ServiceStack.Text;

namespace Nancy.Hosting.Self
{
    public class NancyHost : IDisposable
    {
        readonly DefaultNancyBootstrapper bootstrapper;
        readonly HttpListener listener = new HttpListener();
        readonly List<(Type Module, RouteDescription Description, int Index)> routes = new List<(Type, RouteDescription, int)>();

        /// <summary>Finds every module of the bootstrapper's assembly and the routes it declares.</summary>
        public NancyHost(DefaultNancyBootstrapper bootstrapper, params Uri[] baseUris)
        {
            this.bootstrapper = bootstrapper;
            foreach (var uri in baseUris)
                listener.Prefixes.Add(uri.ToString());
            // Nancy finds modules in every loaded assembly that references it, not only in the
            // bootstrapper's assembly.
            foreach (var type in bootstrapper.GetType().Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(NancyModule)) && !t.IsAbstract))
                routes.AddRange(((NancyModule)Activator.CreateInstance(type)).Routes.Select((route, i) => (type, route.Description, i)));
        }

        public void Start()
        {
            // Nancy applies the pipelines given to ApplicationStartup to every request; here they
            // are thrown away, and each request gets fresh pipelines that only RequestStartup
            // fills.
            bootstrapper.ApplicationStartup(new TinyIoCContainer(), new Pipelines());
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Stop() => listener.Stop();

        public void Dispose() => Stop();

        async Task Handle(HttpListenerContext http)
        {
            Response response;
            try
            {
                response = await Process(http.Request);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                response = new Response { StatusCode = HttpStatusCode.InternalServerError };
            }
            var reply = http.Response;
            reply.StatusCode = (int)response.StatusCode;
            reply.ContentType = response.ContentType;
            foreach (var header in response.Headers)
                reply.Headers[header.Key] = header.Value;
            foreach (var cookie in response.Cookies)
                reply.Headers.Add("Set-Cookie", cookie);
            response.Contents(reply.OutputStream);
            reply.Close();
        }

        async Task<Response> Process(HttpListenerRequest http)
        {
            // The body is parsed as urlencoded fields whatever its content type, while Nancy also
            // fills Form from multipart bodies.
            var form = DynamicDictionary.Parse(new StreamReader(http.InputStream, Encoding.UTF8).ReadToEnd());
            var request = new Request
            {
                // A POST form stands for a PUT or DELETE with its _method field.
                Method = http.HttpMethod == "POST" && form["_method"] is string method ? method.ToUpperInvariant() : http.HttpMethod,
                Path = http.Url.AbsolutePath,
                Url = http.Url.PathAndQuery,
                Query = DynamicDictionary.Parse(http.Url.Query),
                Form = form,
                Cookies = http.Cookies,
            };

            // A literal segment beats a capture: /users/new is not /users/{id}.
            var match = routes.Where(r => r.Description.Method == request.Method)
                .Select(r => (Route: r, Captures: Match(r.Description.Path, request.Path)))
                .Where(m => m.Captures != null)
                .OrderByDescending(m => Segments(m.Route.Description.Path).Count(s => !s.StartsWith("{")))
                .FirstOrDefault();
            // Route conditions are never checked here, while Nancy passes over a route whose
            // condition is false.
            if (match.Captures == null)
                return new NotFoundResponse();

            var module = (NancyModule)Activator.CreateInstance(match.Route.Module);
            var route = module.Routes[match.Route.Index];
            var context = new NancyContext { Request = request, ResolvedRoute = route };
            module.Context = context;
            var container = new TinyIoCContainer();
            var pipelines = new Pipelines();
            bootstrapper.ConfigureRequestContainer(container, context);
            bootstrapper.RequestStartup(container, pipelines, context);

            context.Response = pipelines.BeforeRequest.Invoke(context) ?? module.Before.Invoke(context);
            if (context.Response == null)
                context.Response = ToResponse(route.Action != null
                    ? route.Action(match.Captures)
                    : await route.AsyncAction(match.Captures, CancellationToken.None));
            pipelines.AfterRequest.Invoke(context);
            return context.Response;
        }

        static string[] Segments(string path) => path.Split('/', StringSplitOptions.RemoveEmptyEntries);

        /// <summary>The route's captures, or null when the path does not fit its template.</summary>
        static DynamicDictionary Match(string template, string path)
        {
            string[] expected = Segments(template), actual = Segments(path);
            if (expected.Length != actual.Length)
                return null;
            var captures = new DynamicDictionary();
            for (int i = 0; i < actual.Length; i++)
            {
                if (expected[i].StartsWith("{"))
                    captures[expected[i].Trim('{', '}')] = Uri.UnescapeDataString(actual[i]);
                else if (!expected[i].Equals(actual[i], StringComparison.OrdinalIgnoreCase))
                    return null;
            }
            return captures;
        }

        /// <summary>A Response as it is, a status code as that status, a string as HTML, else JSON.</summary>
        static Response ToResponse(object result)
        {
            // Any other result becomes JSON, whereas Nancy negotiates the reply's format from the
            // request's Accept header.
            switch (result)
            {
                case Response response: return response;
                case HttpStatusCode statusCode: return statusCode;
                case string html: return html;
                default:
                    return new Response
                    {
                        ContentType = "application/json; charset=utf-8",
                        Contents = stream => stream.Write(Encoding.UTF8.GetBytes(JsonSerializer.SerializeToString(result, result.GetType()))),
                    };
            }
        }
    }
}
