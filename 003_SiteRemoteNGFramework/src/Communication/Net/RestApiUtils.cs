/*
 * Sends HTTP requests through HttpWebRequest and returns either the raw response or a body
 * deserialized from JSON. Every public entry point funnels into CreateRequest, which builds the
 * request. The generic path then serializes a non-default payload as the body, and ReadResponse or
 * ReadResponseAsync fetches the reply. Failures while building, sending or receiving are logged
 * and rethrown, and any status other than 200 OK becomes an exception after the response is
 * disposed. Responses returned by Call and by the CallAsync overloads that return HttpWebResponse
 * stay open and belong to the caller.
 */
using Microsoft;
using SiteRemoteNG.Framework.Diagnostic;
using SiteRemoteNG.Framework.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace SiteRemoteNG.Framework.Communication.Net
{
    public static class RestApiUtils
    {
        private static readonly ILogger Log = LoggerFactory.Default.Create("Framework.Net.RestApiUtils");

        /// <summary>
        /// Synchronous call with no credentials, headers or body; the request is built and read on
        /// the calling thread.
        /// </summary>
        public static HttpWebResponse Call(string url, string method)
        {
            return PerformRequest(url, method);
        }

        /// <summary>
        /// Using string with null data makes SendRequest skip the body, so only the credentials and
        /// headers go out.
        /// </summary>
        public static Task<HttpWebResponse> CallAsync(string url, string method, ICredentials credentials = null, Dictionary<string, string> headers = null)
        {
            return CallAsync<string>(url, method, credentials, null, null, headers);
        }

        /// <summary>
        /// Returns the open response, which the caller must dispose. A body is written only when
        /// data differs from default(T).
        /// </summary>
        public static Task<HttpWebResponse> CallAsync<T>(string url, string method, ICredentials credentials, ITextSerializer serializer, T data, Dictionary<string, string> headers = null)
        {
            Requires.NotNullOrEmpty(url, nameof(url));
            return PerformRequestAsync(url, method, credentials, headers, serializer, data);
        }

        /// <summary>
        /// Sends a GET with no headers or body and deserializes the JSON reply into TResult.
        /// </summary>
        public static Task<TResult> CallAsync<TResult>(string url, ITextSerializer serializer, ICredentials credentials = null)
        {
            return CallAsync<string, TResult>(url, "GET", credentials, serializer, null);
        }

        public static async Task<TResult> CallAsync<T, TResult>(string url, string method, ICredentials credentials, ITextSerializer serializer, T data)
        {
            Requires.NotNullOrEmpty(url, nameof(url));
            // The using block disposes the response whether deserialization succeeds or throws.
            using (var response = await PerformRequestAsync(url, method, credentials, null, serializer, data).ConfigureAwait(false))
            {
                // The media type has to be "application/json" or "text/json"; a parameter after it,
                // such as "; charset=utf-8", is allowed.
                var mediaType = response.ContentType.Split(';')[0].Trim();
                if (mediaType == "application/json" || mediaType == "text/json")
                {
                    using (var responseStream = response.GetResponseStream())
                    using (var textReader = new StreamReader(responseStream, Encoding.UTF8))
                    {
                        // The body is decoded as UTF-8 whatever charset parameter the header
                        // carries.
                        return serializer.Deserialize<TResult>(textReader);
                    }
                }
                else
                {
                    // Any other media type, such as an HTML page, ends here; the enclosing using
                    // still disposes the response.
                    throw new Exception("Invalid response format.");
                }

            }
        }

        private static HttpWebResponse PerformRequest(string url, string method)
        {
            var request = SendRequest(url, method, null, null);
            return ReadResponse(url, request);
        }

        private static Task<HttpWebResponse> PerformRequestAsync<T>(string url, string method, ICredentials credentials, Dictionary<string, string> headers, ITextSerializer serializer, T data)
        {
            // The request, including any body, is built and written synchronously; only waiting
            // for the response is asynchronous.
            var request = SendRequest(url, method, credentials, headers, serializer, data);
            return ReadResponseAsync(url, request);
        }

        private static async Task<HttpWebResponse> ReadResponseAsync(string url, HttpWebRequest request)
        {
            HttpWebResponse response;
            try
            {
                // FromAsync turns the Begin/End pair of HttpWebRequest into an awaitable task.
                response = (HttpWebResponse)await Task.Factory
                    .FromAsync<WebResponse>(request.BeginGetResponse,
                        request.EndGetResponse,
                        null)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The url fills {1} and the exception text fills {0}; the bare throw keeps the
                // original stack trace.
                Log.Info(ex, "failed to get response from '{1}'. Exception: {0}.", ex.ToString(), url);
                throw;
            }

            // Only 200 passes, so a 201 Created or 204 No Content reply also becomes an exception.
            // The response is disposed before the throw because the caller never receives it.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Log.Info("failed request to '{1}' with a status code {0}.", response.StatusCode, url);
                using (response)
                {
                    throw new Exception(string.Format("Call to '{0} failed. Http Response: {1}.", url, response.StatusCode.ToString()));
                }
            }

            return response;
        }

        private static HttpWebResponse ReadResponse(string url, HttpWebRequest request)
        {
            HttpWebResponse response;
            try
            {
                // Same checks as ReadResponseAsync, but blocking on GetResponse.
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (Exception ex)
            {
                Log.Info(ex, "failed to get response from '{1}'. Exception: {0}.", ex.ToString(), url);
                throw;
            }
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Log.Info("failed request to '{1}' with a status code {0}.", response.StatusCode, url);
                using (response)
                {
                    throw new Exception(string.Format("Call to '{0} failed. Http Response: {1}.", url, response.StatusCode.ToString()));
                }
            }
            return response;
        }

        /// <summary>
        /// Only builds the request; nothing goes over the network here. Errors from CreateRequest,
        /// such as a malformed url, are logged and rethrown.
        /// </summary>
        private static HttpWebRequest SendRequest(string url, string method, ICredentials credentials, Dictionary<string, string> headers)
        {
            try
            {
                return CreateRequest(url, method, credentials, headers);
            }
            catch (Exception ex)
            {
                Log.Info(ex, "failed to send request to '{1}'. Exception: {0}.", ex.ToString(), url);
                throw;
            }
        }

        private static HttpWebRequest SendRequest<T>(string url, string method, ICredentials credentials, Dictionary<string, string> headers, ITextSerializer serializer, T data)
        {
            HttpWebRequest request;
            try
            {
                request = CreateRequest(url, method, credentials, headers);

                // This default-value test decides whether a body exists. It is null for reference
                // types, but also 0 for int or false for bool, so those values are never sent. An
                // empty string is not default and is serialized.
                if (!EqualityComparer<T>.Default.Equals(data, default(T)))
                {
                    AddDataToRequest(request, serializer, data);
                }
            }
            catch (Exception ex)
            {
                Log.Info(ex, "failed to send request to '{1}'. Exception: {0}.", ex.ToString(), url);
                throw;
            }
            return request;
        }

        private static void AddDataToRequest<T>(HttpWebRequest request, ITextSerializer serializer, T data)
        {
            // A serializer is required only once there is a body to write.
            Requires.NotNull(serializer, nameof(serializer));

            request.ContentType = "text/json";
            // CreateRequest set ContentLength to 0, so the body's length has to replace it before
            // the body is written.
            var body = Encoding.UTF8.GetBytes(serializer.Serialize(data));
            request.ContentLength = body.Length;
            // GetRequestStream connects to the server, so the body is sent before the response is
            // requested.
            using (var requestStream = request.GetRequestStream())
            {
                requestStream.Write(body, 0, body.Length);
            }
        }

        private static HttpWebRequest CreateRequest(string url, string method, ICredentials credentials, Dictionary<string, string> headers)
        {
            var request = WebRequest.CreateHttp(url);

            // Logs only when the service point's address, as text, equals the url ignoring case.
            if (string.Equals(request.ServicePoint.Address.ToString(), url, StringComparison.OrdinalIgnoreCase))
            {
                Log.Debug("New server point created for '{0}'.", url);
            }

            request.Credentials = credentials;
            request.Method = method;
            // Keep-alive lets later requests to the same host reuse the connection.
            request.KeepAlive = true;
            // ContentLength starts at zero for bodiless requests; AddDataToRequest replaces it with
            // the length of the body it writes.
            request.ContentLength = 0;

            if (headers != null)
            {
                foreach (var header in headers)
                {
                    // Headers that HttpWebRequest manages itself, such as Content-Type or
                    // Content-Length, throw here; SendRequest logs the error and rethrows it.
                    request.Headers.Add(header.Key, header.Value);
                }
            }

            return request;
        }
    }
}
