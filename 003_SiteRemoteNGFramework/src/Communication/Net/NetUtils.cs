using SiteRemoteNG.Framework.Diagnostic;
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace SiteRemoteNG.Framework.Communication.Net
{
    public static class NetUtils
    {
        public static Task RespondJsonAsync(this HttpListenerContext context, HttpStatusCode statusCode, string message)
        {
            return context.RespondAsync(statusCode, message, "text/json");
        }

        /// <summary>
        /// The response stream is closed whatever the outcome, and the response once answered, so the
        /// context cannot be answered again after this call. The response is not disposed after its
        /// Close, which would write a second, empty reply on a kept-alive connection.
        /// </summary>
        public static async Task RespondAsync(this HttpListenerContext context, HttpStatusCode statusCode, string message = null, string messageType = "text/plain")
        {
            var response = context.Response;
            using (var output = response.OutputStream)
            {
                response.StatusCode = (int)statusCode;
                // With no message only the status code is sent, and no content type or encoding is
                // set.
                if (message != null)
                {
                    response.ContentType = messageType;
                    response.ContentEncoding = Encoding.UTF8;
                    var buffer = Encoding.UTF8.GetBytes(message);
                    await output.WriteAsync(buffer, 0, buffer.Length)
                        .ConfigureAwait(false);
                    await output.FlushAsync()
                        .ConfigureAwait(false);
                }
                output.Close();
                response.Close();
            }
        }
    }
}
