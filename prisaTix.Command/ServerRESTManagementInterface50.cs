/*
 * Overrides shutdown and restart to call the newer REST management endpoints, reusing the
 * connection settings and request helpers inherited from ServerRESTManagementInterface31.
 */
using System.Net;

namespace prisaTix.Command {
	public class ServerRESTManagementInterface50 : ServerRESTManagementInterface31 {

		public ServerRESTManagementInterface50(string servername, string username, string password, int port, bool secure) : base(servername, username, password, port, secure) { }

		/// <summary>
		/// Returns true only for HTTP 200 OK; the response is closed after its status is read.
		/// </summary>
		public override bool Shutdown() {
			ClearParameters();
			HttpWebResponse response = SendRESTRequest("/rest/management/server/shutdown", false);
			HttpStatusCode statusCode = response.StatusCode;
			response.Close();
			return (statusCode == HttpStatusCode.OK);
		}


		public override bool Restart() {
			ClearParameters();
			HttpWebResponse response = SendRESTRequest("/rest/management/server/restart", false);
			HttpStatusCode statusCode = response.StatusCode;
			response.Close();
			return (statusCode == HttpStatusCode.OK);
		}
	}
}
