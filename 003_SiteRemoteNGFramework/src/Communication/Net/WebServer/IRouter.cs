/*
 * Maps an HTTP method and path to a handler that receives the HttpListenerContext. The overloads
 * differ only in how many extra string arguments, from zero to three, the handler takes, in
 * synchronous Action and Task-returning Func forms.
 */
using System;
using System.Net;
using System.Threading.Tasks;

namespace SiteRemoteNG.Framework.Communication.Net.WebServer
{
	public interface IRouter
	{
		void AddHandler(string method, string path, Action<HttpListenerContext> httpHandler);

		void AddHandler(string method, string path, Action<HttpListenerContext, string> httpHandler);

		void AddHandler(string method, string path, Action<HttpListenerContext, string, string> httpHandler);

		void AddHandler(string method, string path, Action<HttpListenerContext, string, string, string> httpHandler);


		/// <summary>
		/// Task-returning counterparts of the four Action overloads above.
		/// </summary>
		void AddHandler(string method, string path, Func<HttpListenerContext, Task> httpHandler);

		void AddHandler(string method, string path, Func<HttpListenerContext, string, Task> httpHandler);

		void AddHandler(string method, string path, Func<HttpListenerContext, string, string, Task> httpHandler);

		void AddHandler(string method, string path, Func<HttpListenerContext, string, string, string, Task> httpHandler);
	}
}
