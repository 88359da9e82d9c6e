// Stand-in for Nancy 1.x, which no registry here serves: claims checks, forms sign-in with a
// cookie that carries the user's Guid, redirects and model binding.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Nancy.Bootstrapper;
using Nancy.Extensions;
using Nancy.Responses;
using Nancy.Security;

namespace Nancy.Security
{
    public interface IUserIdentity
    {
        string UserName { get; }
        IEnumerable<string> Claims { get; }
    }

    public static class ModuleSecurity
    {
        public static void RequiresAuthentication(this NancyModule module) =>
            module.Before.AddItemToEndOfPipeline(context => context.CurrentUser == null ? HttpStatusCode.Unauthorized : null);

        public static void RequiresAnyClaim(this NancyModule module, IEnumerable<string> requiredClaims) =>
            module.Before.AddItemToEndOfPipeline(context =>
                context.CurrentUser == null ? HttpStatusCode.Unauthorized
                : context.CurrentUser.HasAnyClaim(requiredClaims) ? null : HttpStatusCode.Forbidden);

        public static bool HasAnyClaim(this IUserIdentity user, IEnumerable<string> requiredClaims) =>
            user != null && user.Claims.Intersect(requiredClaims).Any();
    }
}

namespace Nancy.Authentication.Forms
{
    public interface IUserMapper
    {
        IUserIdentity GetUserFromIdentifier(Guid identifier, NancyContext context);
    }

    public class FormsAuthenticationConfiguration
    {
        public string RedirectUrl { get; set; }
        public string RedirectQuerystringKey { get; set; }
        public IUserMapper UserMapper { get; set; }
    }

    public static class FormsAuthentication
    {
        const string CookieName = "_ncfa";
        static FormsAuthenticationConfiguration configuration;

        /// <summary>
        /// The user mapper turns the cookie's Guid into Context.CurrentUser before the route; a 401
        /// after it becomes a redirect to RedirectUrl with the page asked for.
        /// </summary>
        public static void Enable(IPipelines pipelines, FormsAuthenticationConfiguration config)
        {
            configuration = config;
            pipelines.BeforeRequest.AddItemToEndOfPipeline(context =>
            {
                if (Guid.TryParse(context.Request.Cookies[CookieName]?.Value, out var identifier))
                    context.CurrentUser = config.UserMapper.GetUserFromIdentifier(identifier, context);
                return null;
            });
            pipelines.AfterRequest.AddItemToEndOfPipeline(context =>
            {
                if (context.Response.StatusCode == HttpStatusCode.Unauthorized)
                    context.Response = context.GetRedirect(config.RedirectUrl + "?" + config.RedirectQuerystringKey + "=" + Uri.EscapeDataString(context.Request.Url));
            });
        }

        /// <summary>
        /// Sets the cookie, kept until the expiry when one is given, else for the browser session,
        /// and redirects to the local address in the query, else to the fallback.
        /// </summary>
        public static Response LoginAndRedirect(this NancyModule module, Guid userIdentifier, DateTime? cookieExpiry = null, string fallbackRedirectUrl = "/")
        {
            string redirect = module.Request.Query[configuration.RedirectQuerystringKey];
            bool local = redirect != null && redirect.StartsWith("/") && !redirect.StartsWith("//");
            var response = module.Context.GetRedirect(local ? redirect : fallbackRedirectUrl);
            response.Cookies.Add(CookieName + "=" + userIdentifier + "; path=/; HttpOnly"
                + (cookieExpiry.HasValue ? "; expires=" + cookieExpiry.Value.ToUniversalTime().ToString("R") : ""));
            return response;
        }

        public static Response LogoutAndRedirect(this NancyModule module, string redirectUrl)
        {
            var response = module.Context.GetRedirect(redirectUrl);
            response.Cookies.Add(CookieName + "=; path=/; expires=" + DateTime.UnixEpoch.ToString("R"));
            return response;
        }
    }
}

namespace Nancy.Extensions
{
    public static class ContextExtensions
    {
        /// <summary>A 303 to the url; "~/" is the site root.</summary>
        public static Response GetRedirect(this NancyContext context, string url) =>
            new RedirectResponse(url.StartsWith("~") ? url.Substring(1) : url);
    }
}

namespace Nancy.ModelBinding
{
    public static class ModuleExtensions
    {
        /// <summary>
        /// Each public writable property not blacklisted takes the form (else query) field of its
        /// name, converted to its type; a checkbox's "on" is true. An absent or empty field leaves
        /// the property as it was.
        /// </summary>
        public static T BindTo<T>(this NancyModule module, T instance, params string[] blacklistedProperties)
        {
            foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                string text = module.Request.Form[property.Name] ?? module.Request.Query[property.Name];
                if (!property.CanWrite || blacklistedProperties.Contains(property.Name) || string.IsNullOrEmpty(text))
                    continue;
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                property.SetValue(instance,
                    type == typeof(bool) ? text == "on" || bool.Parse(text)
                    : type == typeof(Guid) ? Guid.Parse(text)
                    : Convert.ChangeType(text, type, CultureInfo.InvariantCulture));
            }
            return instance;
        }
    }
}
