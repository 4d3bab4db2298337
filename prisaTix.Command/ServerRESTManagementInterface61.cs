/*
 * Adds starting a test run to the management API. startTest builds a testRun XML element whose
 * attributes hold the given version and run metadata, plus an optional additionalMetaData child.
 * It posts the element to the profile's testruns endpoint and returns the id found in the reply.
 * SendPOSTRequestWithXML does the HTTP work: it sends Basic credentials with the first request and
 * turns an error response into an exception carrying the server's reason text.
 */
using System;
using System.Collections;
using System.Xml;
using System.Net;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace prisaTix.Command {
	/// <summary>
	/// Server 6.1 REST management API
	/// </summary>
	public class ServerRESTManagementInterface61 : ServerRESTManagementInterface50 {
		public ServerRESTManagementInterface61(string servername, string username, string password, int port, bool secure) : base(servername, username, password, port, secure) { }

		/// <summary>
		/// Each null argument is left out of the XML except versionBuild, which is set
		/// unconditionally; profileName is inserted directly into the request path.
		/// </summary>
		public string startTest(string versionMajor, string versionMinor, string versionRevision, string versionBuild, string versionMilestone, string agentGroup, string profileName, string marker, string category, string platform, string loadTestName, Hashtable additionalProperties) {
			XmlDocument document = new XmlDocument();
			XmlElement testRunElement = (XmlElement) document.AppendChild(document.CreateElement("testRun"));
			if (versionMajor != null) {
				testRunElement.SetAttribute("versionMajor", versionMajor);
			}
			if (versionMinor != null) {
				testRunElement.SetAttribute("versionMinor", versionMinor);
			}
			if (versionRevision != null) {
				testRunElement.SetAttribute("versionRevision", versionRevision);
			}
			testRunElement.SetAttribute("versionBuild", versionBuild);
			if (versionMilestone != null) {
				testRunElement.SetAttribute("versionMilestone", versionMilestone);
			}
			if (agentGroup != null) {
				testRunElement.SetAttribute("agentGroup", agentGroup);
			}
			if (marker != null) {
				testRunElement.SetAttribute("marker", marker);
			}
			if (category != null) {
				testRunElement.SetAttribute("category", category);
			}
			if (platform != null) {
				testRunElement.SetAttribute("platform", platform);
			}
			if (loadTestName != null) {
				testRunElement.SetAttribute("loadTestName", loadTestName);
			}
			if (additionalProperties != null) {
				XmlElement additionalMetaDataSection = (XmlElement)testRunElement.AppendChild(document.CreateElement("additionalMetaData"));
				// Keys become XML attribute names, so only word characters not starting with a digit
				// are accepted. Entries with a null key or value are skipped, and keys or values that
				// are not strings throw on the cast.
				Regex regex = new Regex("^(?!\\d)\\w+$");
				foreach (DictionaryEntry kvp in additionalProperties) {
					if (kvp.Key != null && kvp.Value != null) {
						if (!regex.IsMatch((string)kvp.Key)) {
							throw new Exception("Custom metadata key must contain only alphanumeric or underscore characters. Key '" + kvp.Key + "' is invalid.");
						}
						additionalMetaDataSection.SetAttribute((string)kvp.Key, (string)kvp.Value);
					}
				}
			}

			// Only the first entry that ParseXMLResponse returns is used; a null or empty result
			// gives null.
			HttpWebResponse response = SendPOSTRequestWithXML("/rest/management/profiles/" + profileName + "/testruns", document.OuterXml);
			string[] newTestRunIDs = ParseXMLResponse(response, "testRun", "id");
			response.Close();
			return newTestRunIDs != null && newTestRunIDs.Length > 0 ? newTestRunIDs[0] : null;
		}

		protected HttpWebResponse SendPOSTRequestWithXML(string restFunction, string XMLToSend) {
			string url = String.Format("http{0}://{1}:{2}{3}", Secure ? "s" : "", Servername, Port, restFunction);

			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);

			NetworkCredential credential = new NetworkCredential(Username, Password);
			req.CookieContainer = new CookieContainer();
			req.PreAuthenticate = true;
			String unencodedCredential;
			if ((credential != null)) {
				unencodedCredential = ((credential.Domain != null) && credential.Domain.Length > 0 ? credential.Domain + @"\" : string.Empty) + credential.UserName + ":" + credential.Password;
				unencodedCredential = Convert.ToBase64String(Encoding.Default.GetBytes(unencodedCredential));

				req.Headers["Authorization"] = "Basic " + unencodedCredential;
			}
			req.Method = "POST";
			req.ContentType = "application/xml";
			req.Accept = "application/xml";

			// The writer is closed before GetResponse so the body is flushed and the request
			// stream is finished.
			StreamWriter writer = new StreamWriter(req.GetRequestStream());
			writer.Write(XMLToSend);
			writer.Close();
			HttpWebResponse response = null;

			try {
				response = (HttpWebResponse)req.GetResponse();
			}
			catch (WebException we) {
				response = (HttpWebResponse)we.Response;
				string[] reasons = ParseXMLResponse(response, "error", "reason");
				throw new Exception(reasons != null && reasons.Length > 0 ? reasons[0] : we.Message, we);
			}

			return response;
		}

	}
}
