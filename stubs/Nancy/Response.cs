// Stand-in for Nancy 1.x, which no registry here serves: what a route answers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Nancy
{
    /// <summary>
    /// Only six statuses are named here, while Nancy's enum names the whole set of HTTP statuses.
    /// </summary>
    public enum HttpStatusCode
    {
        OK = 200,
        SeeOther = 303,
        Unauthorized = 401,
        Forbidden = 403,
        NotFound = 404,
        InternalServerError = 500,
    }

    public class Response
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public string ContentType { get; set; } = "text/html; charset=utf-8";
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>();
        /// <summary>Set-Cookie header values.</summary>
        public List<string> Cookies { get; } = new List<string>();
        public Action<Stream> Contents { get; set; } = stream => { };

        public static implicit operator Response(HttpStatusCode statusCode) => new Response { StatusCode = statusCode };

        public static implicit operator Response(string html) =>
            new Response { Contents = stream => stream.Write(Encoding.UTF8.GetBytes(html)) };

        public Response AsAttachment(string fileName, string contentType)
        {
            ContentType = contentType;
            Headers["Content-Disposition"] = "attachment; filename*=UTF-8''" + Uri.EscapeDataString(fileName);
            return this;
        }
    }

    public class NotFoundResponse : Response
    {
        public NotFoundResponse()
        {
            StatusCode = HttpStatusCode.NotFound;
        }
    }

    /// <summary>The module's Response property.</summary>
    public class ResponseFormatter
    {
        public Response AsText(string text)
        {
            Response response = text;
            response.ContentType = "text/plain; charset=utf-8";
            return response;
        }

        public Response FromStream(Stream source, string contentType) =>
            new Response { ContentType = contentType, Contents = stream => { using (source) source.CopyTo(stream); } };
    }
}

namespace Nancy.Responses
{
    public class RedirectResponse : Response
    {
        public RedirectResponse(string location)
        {
            StatusCode = HttpStatusCode.SeeOther;
            Headers["Location"] = location;
        }
    }
}
