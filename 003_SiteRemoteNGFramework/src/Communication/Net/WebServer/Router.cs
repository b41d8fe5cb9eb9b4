/*
 * Maps incoming HttpListener requests to handlers by HTTP method and slash-separated path, where a
 * segment written as {name} matches any value. The constructor reduces each listener prefix to its
 * path part, and each registered handler is stored once per distinct prefix path as a Route.
 * Handler overloads with one to three string parameters receive placeholder values in path order.
 * HandleAsync takes the first route matching both path and method. It answers 405 when only the
 * path matches and 500 when the handler throws, and returns false when no path matches so the
 * caller can answer.
 */
using Microsoft;
using SiteRemoteNG.Framework.Diagnostic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SiteRemoteNG.Framework.Communication.Net.WebServer
{
    /// <summary>
    /// A very simple router path resolution facility.
    /// </summary>
    public class Router : IRouter
    {
        private static readonly ILogger Log = LoggerFactory.Default.Create("Router");
        private static readonly Regex absUrl = new Regex("^[^/]*//[^/]*(?<absName>/.*)/$", RegexOptions.Compiled);

        /// <summary>
        /// Registration order, which decides ties in HandleAsync.
        /// </summary>
        private List<Route> routes;
        /// <summary>
        /// Lower-cased, de-duplicated prefix paths; every route is added once for each of them.
        /// </summary>
        private string[] listenerPrefixSegments;

        private class Route
        {
            private string method;
            private string[] pathSegments;
            private Func<HttpListenerContext, IEnumerable<string>, Task> httpHandler;

            public Route(string method, string path, Func<HttpListenerContext, IEnumerable<string>, Task> httpHandler)
            {
                this.method = method;
                // Splitting keeps a leading empty segment. "/api/devices/{id}" becomes "", "api",
                // "devices", "{id}", which lines up with the trimmed Uri.Segments of
                // "/api/devices/42".
                this.pathSegments = path.Split('/');
                this.httpHandler = httpHandler;
            }

            public bool MatchMethod(string method)
            {
                return string.Equals(this.method, method, StringComparison.OrdinalIgnoreCase);
            }

            public bool MatchPath(Uri uri)
            {
                // Segment counts must agree first, because Zip would otherwise stop at the shorter
                // list. Trimming '/' makes a trailing slash in the request harmless:
                // "/api/devices/" yields the same three segments as "/api/devices".
                if (uri.Segments.Count() == pathSegments.Length)
                {
                    return uri.Segments.Select(s => s.Trim('/')).Zip(this.pathSegments, (x, y) => new { UriSegment = x, RouteSegment = y })
                        .All(x => string.Equals(x.RouteSegment, x.UriSegment, StringComparison.OrdinalIgnoreCase) || (x.RouteSegment.StartsWith("{", StringComparison.Ordinal) && x.RouteSegment.EndsWith("}")));
                }

                return false;
            }

            private IEnumerable<string> ExtractParams(HttpListenerContext context)
            {
                // Returns the request segments that sit at placeholder positions, in path order.
                // The query is deferred until the handler wrapper enumerates it.
                return context.Request.Url.Segments.Select(s => s.Trim('/')).Zip(this.pathSegments, (x, y) => new { UriSegment = x, RouteSegment = y })
                    .Where(x => x.RouteSegment.StartsWith("{", StringComparison.Ordinal) && x.RouteSegment.EndsWith("}", StringComparison.Ordinal)).Select(x => x.UriSegment);
            }

            public Task InvokeAsync(HttpListenerContext context)
            {
                // A null handler yields an already completed task.
                return httpHandler?.Invoke(context, this.ExtractParams(context)) ?? Task.CompletedTask;
            }
        }

        public Router(params string[] listenerPrefixes)
        {
            Requires.NotNullEmptyOrNullElements(listenerPrefixes, nameof(listenerPrefixes));

            this.routes = new List<Route>();
            // Distinct keeps two prefixes with the same path, for example on different ports, from
            // registering every route twice.
            this.listenerPrefixSegments = listenerPrefixes.Select(sp => absUrl.Match(sp).Groups["absName"].Value.ToLower()).Distinct().ToArray();
        }

        private void AddRoute(string method, string path, Action<HttpListenerContext, IEnumerable<string>> httpHandler)
        {
            Requires.NotNull(httpHandler, nameof(httpHandler));

            this.AddRoute(method, path, (c, p) =>
            {
                // The synchronous handler runs on the thread pool; its exceptions fault the task
                // and reach the catch in HandleAsync.
                return Task.Run(() => httpHandler.Invoke(c, p));
            });
        }

        private void AddRoute(string method, string path, Func<HttpListenerContext, IEnumerable<string>, Task> httpHandler)
        {
            Requires.NotNull(httpHandler, nameof(httpHandler));

            foreach (var sp in this.listenerPrefixSegments)
            {
                // TrimEnd drops a trailing slash from the registered path. Lower-casing is
                // harmless because MatchPath ignores case. For example, prefix "/api" plus
                // "/devices/{id}" gives "/api/devices/{id}".
                this.routes.Add(new Route(method, (sp + path).TrimEnd('/').ToLower(), httpHandler));
            }
        }

        public void AddHandler(string method, string path, Action<HttpListenerContext> httpHandler)
        {
            Requires.NotNull(httpHandler, nameof(httpHandler));
            this.AddRoute(method, path, (c, p) => httpHandler(c));
        }

        public void AddHandler(string method, string path, Action<HttpListenerContext, string> httpHandler)
        {
            Requires.NotNull(httpHandler, nameof(httpHandler));
            this.AddRoute(method, path, (c, p) =>
            {
                // The path needs at least one placeholder; without one the index throws and the
                // request gets a 500 response. Extra placeholders are ignored.
                var pathSegments = p.Take(1).ToArray();
                httpHandler(c, pathSegments[0]);
            });
        }

        public void AddHandler(string method, string path, Action<HttpListenerContext, string, string> httpHandler)
        {
            Requires.NotNull(httpHandler, nameof(httpHandler));
            this.AddRoute(method, path, (c, p) =>
            {
                // Needs two placeholders; values arrive in the order they appear in the path.
                var pathSegments = p.Take(2).ToArray();
                httpHandler(c, pathSegments[0], pathSegments[1]);
            });
        }

        public void AddHandler(string method, string path, Action<HttpListenerContext, string, string, string> httpHandler)
        {
            Requires.NotNull(httpHandler, nameof(httpHandler));
            this.AddRoute(method, path, (c, p) =>
            {
                // Needs three placeholders, bound left to right.
                var pathSegments = p.Take(3).ToArray();
                httpHandler(c, pathSegments[0], pathSegments[1], pathSegments[2]);
            });
        }

        public void AddHandler(string method, string path, Func<HttpListenerContext, Task> httpHandler)
        {
            this.AddRoute(method, path, async (c, p) =>
            {
                // Awaiting here lets the handler's exceptions flow to HandleAsync.
                await httpHandler(c)
                    .ConfigureAwait(false);
            });
        }

        public void AddHandler(string method, string path, Func<HttpListenerContext, string, Task> httpHandler)
        {
            Requires.NotNull(httpHandler, nameof(httpHandler));
            this.AddRoute(method, path, async (c, p) =>
            {
                var pathSegments = p.Take(1).ToArray();
                await httpHandler(c, pathSegments[0])
                    .ConfigureAwait(false);
            });
        }

        public void AddHandler(string method, string path, Func<HttpListenerContext, string, string, Task> httpHandler)
        {
            Requires.NotNull(httpHandler, nameof(httpHandler));
            this.AddRoute(method, path, async (c, p) =>
            {
                var pathSegments = p.Take(2).ToArray();
                await httpHandler(c, pathSegments[0], pathSegments[1])
                    .ConfigureAwait(false);
            });
        }

        public void AddHandler(string method, string path, Func<HttpListenerContext, string, string, string, Task> httpHandler)
        {
            Requires.NotNull(httpHandler, nameof(httpHandler));
            this.AddRoute(method, path, async (c, p) =>
            {
                var pathSegments = p.Take(3).ToArray();
                await httpHandler(c, pathSegments[0], pathSegments[1], pathSegments[2])
                    .ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Dispatch HTTP request listener context to the appropriate handler
        /// </summary>
        /// <param name="context">The HTTP listener context of the request.</param>
        public async Task<bool> HandleAsync(HttpListenerContext context)
        {
            // The path is checked before the method so that a known path with the wrong method
            // gets 405 instead of falling through.
            var matchingRoutes = this.routes.Where(r => r.MatchPath(context.Request.Url)).ToArray();
            if (matchingRoutes.Length == 0)
            {
                Log.Info("Failed to process request. Handler not found: {0}", context.Request.Url);
                // False tells the caller that no route exists and leaves the response for it to
                // answer.
                return false;
            }

            // When several routes match, such as a literal segment and a placeholder, the first
            // registered wins.
            var route = matchingRoutes.FirstOrDefault(m => m.MatchMethod(context.Request.HttpMethod));
            if (route == null)
            {
                await context.RespondAsync(HttpStatusCode.MethodNotAllowed, "method not allowed").ConfigureAwait(false);
                return true;
            }

            try
            {
                await route.InvokeAsync(context);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to process request. Exception: {0}", ex.Message);
                // The exception message becomes the 500 body, and the request still counts as
                // handled.
                await context.RespondAsync(HttpStatusCode.InternalServerError, ex.Message).ConfigureAwait(false);
            }
            return true;
        }
    }
}
