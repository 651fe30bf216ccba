/*
 * Runs a Crestron HTTP server on one port and either passes each request straight to a caller's
 * handler or forwards only its query string to an IServerRequestHandler. Either Initialise
 * overload sets the port, attaches its handler and opens the server, and StopListener closes it.
 */
using Janus.Debug;

using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms
{
	class HTTPServer
	{
		private IServerRequestHandler _requestHandler;

		private Printer myDebugger;

		public string DebugSystem
		{
			get { return myDebugger.Name; }
		}

		#region Variables
		private HttpServer _server;
		#endregion

		public HTTPServer ()
		{
			myDebugger = Manager.CreatePrinter(this);
			_server = new HttpServer();
		}

		public void Initialise (int portNum, OnHttpRequestHandler handler)
		{
			_server.Port = portNum;
			_server.OnHttpRequest += handler;
			_server.Open ();
		}

		void OnLocalRequestHandler(object sender, OnHttpRequestArgs e)
		{
			_requestHandler.HandleResponse (e.Request.QueryString.ToString());
		}

		public void Initialise (int portNum, IServerRequestHandler handler)
		{
			_server.Port = portNum;
			_requestHandler = handler;
			_server.OnHttpRequest += OnLocalRequestHandler;
			_server.Open ();
		}

		public void StopListener ()
		{
			_server.Close ();
		}
	}
}
