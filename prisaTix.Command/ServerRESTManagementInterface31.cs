/*
 * Calls the server's REST management interface over HTTP or HTTPS with a Basic Authorization
 * header and reads the answers. Each public operation first empties the shared _parameters string,
 * appends its parameters, sends the request and then either reads the status code or pulls
 * attribute values out of the XML reply, closing the response afterwards. With POST the parameters
 * travel in the body; with any other method they are added to the query string. A failing HTTP
 * status becomes an exception whose message is the server's error reason when one can be read.
 * Because all operations share _parameters, calls on one instance must not overlap.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Xml;

namespace prisaTix.Command
{
    public class ServerRESTManagementInterface31
    {
        /// <summary>
        /// Built up as name=value pairs joined by '&amp;' between a ClearParameters call and the
        /// next SendRESTRequest; the shape is the same for a query string and a POST body.
        /// </summary>
        protected string _parameters = "";

        /// <summary>
        /// These defaults never survive, because the only constructor assigns every one of them.
        /// </summary>
        private bool _secure = true;
        private string _servername = "localhost";
        private int _port = 8020;
        private string _username = "admin";
        private string _password = "admin";

        /// <summary>
        /// The argument order (server, user, password, port, secure) differs from the order of the
        /// fields, so positional callers must match it.
        /// </summary>
        public ServerRESTManagementInterface31(String servername, String username, String password, int port, bool secure)
        {
            Servername = servername;
            Password = password;
            Username = username;
            Port = port;
            Secure = secure;
        }

        /// <summary>
        /// true selects GET and false selects POST; several state-changing operations below, such
        /// as Shutdown and EnableProfile, pass true and so go out as GET.
        /// </summary>
        protected HttpWebResponse SendRESTRequest(string restFunction, bool doGet)
        {
            return SendRESTRequest(restFunction, doGet ? "GET" : "POST");
        }

        protected HttpWebResponse SendRESTRequest(string restFunction, string method)
        {
            string address = String.Format("http{0}://{1}:{2}{3}", Secure ? "s" : "", Servername, Port, restFunction);
            // For non-POST methods '?' is appended even when no parameters were added, leaving the
            // URL with a trailing '?'.
            if (!"POST".Equals(method))
            {
                address += "?" + _parameters;
            }
            HttpWebRequest httpWReq = (HttpWebRequest)WebRequest.Create(address);

            NetworkCredential myNetworkCredential = new NetworkCredential(Username, Password);
            httpWReq.CookieContainer = new CookieContainer();
            httpWReq.PreAuthenticate = true;
            if (myNetworkCredential != null)
            {
                // A credential built from only a user name and password has an empty Domain, so
                // the header normally carries just "user:password" in Base64, encoded with
                // Encoding.Default.
                string domain = (myNetworkCredential.Domain != null && myNetworkCredential.Domain.Length > 0) ? myNetworkCredential.Domain + "\\" : string.Empty;
                string auth = domain + myNetworkCredential.UserName + ":" + myNetworkCredential.Password;
                auth = Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(auth));
                // Setting the header directly sends the credentials with the first request instead
                // of waiting for a 401 challenge.
                httpWReq.Headers["Authorization"] = "Basic " + auth;
            }
            if ("POST".Equals(method))
            {
                httpWReq.Method = "POST";
                // The body has to be written and the stream closed before GetResponse is called;
                // no content type is set here.
                StreamWriter sw = new StreamWriter(httpWReq.GetRequestStream());

                sw.Write(_parameters);
                sw.Close();
            }
            else
            {
                httpWReq.Method = method;
            }
            HttpWebResponse httpWResp = null;
            try
            {
                // GetResponse throws WebException for error statuses, so a response returned here
                // has a success status, though not necessarily 200.
                httpWResp = (HttpWebResponse)httpWReq.GetResponse();
            }
            catch (WebException exce)
            {
                // exce.Response is null when no reply arrived, for example on a connection
                // failure; ParseXMLResponse then fails inside its own try block and returns null,
                // so the message falls back to exce.Message.
                httpWResp = (HttpWebResponse)exce.Response;
                // The server's error reply is expected to hold an "error" element whose "reason"
                // attribute becomes the exception message.
                string[] result = ParseXMLResponse(httpWResp, "error", "reason");
                throw new Exception(result != null && result.Length > 0 ? result[0] : exce.Message, exce);
            }
            return httpWResp;
        }

        /// <summary>
        /// Reads the whole body; with a null nodeName it returns a one-element array holding the
        /// raw text, otherwise the named attribute of every element with that tag anywhere in the
        /// document. For example &lt;list&gt;&lt;systemprofile id="A"/&gt;&lt;systemprofile
        /// id="B"/&gt;&lt;/list&gt; with ("systemprofile", "id") gives {"A", "B"}. Any failure,
        /// such as malformed XML or an element missing the attribute, is reported on standard error
        /// and yields null.
        /// </summary>
        protected string[] ParseXMLResponse(HttpWebResponse webResponse, string nodeName, string attributeName)
        {
            try
            {
                StreamReader sr = new StreamReader(webResponse.GetResponseStream());
                string xmlResponse = sr.ReadToEnd();
                sr.Close();

                ArrayList result = new ArrayList();
                if (nodeName == null)
                {
                    result.Add(xmlResponse);
                    return (string[])result.ToArray(typeof(string));
                }
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, references to external DTDs or entities in the reply are not
                // fetched.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(xmlResponse);
                XmlNodeList configurations = xmlDoc.GetElementsByTagName(nodeName);
                foreach (XmlNode configuration in configurations)
                {
                    result.Add(configuration.Attributes[attributeName].Value);
                }
                return (string[])result.ToArray(typeof(string));
            }
            catch (Exception)
            {
                Console.Error.WriteLine("Error: Invalid server response - please verify the task parameters and check the server log");
                return null;
            }
        }

        protected void ClearParameters()
        {
            _parameters = "";
        }

        /// <summary>
        /// The '&amp;' goes in only when something is already present, so the first pair has no
        /// separator; booleans are sent as the literals "true" or "false".
        /// </summary>
        protected void AddParameter(string paramName, bool valueParam)
        {
            if (_parameters != null && _parameters.Length > 0)
            {
                _parameters += "&";
            }
            _parameters += String.Format("{0}={1}", paramName, valueParam ? "true" : "false");
        }

        protected void AddParameter(string paramName, string valueParam)
        {
            if (_parameters != null && _parameters.Length > 0)
            {
                _parameters += "&";
            }
            // Only the value is URL-encoded, not the name; HttpUtility.UrlEncode returns null for
            // a null value, so the pair is sent as "name=" with nothing after it.
            _parameters += String.Format("{0}={1}", paramName, HttpUtility.UrlEncode(valueParam));
        }

        /// <summary>
        /// Repeats the same name for each element, so {"a", "b"} under "filter" becomes
        /// "filter=a&amp;filter=b"; an empty array adds nothing and a null array throws.
        /// </summary>
        protected void AddParameter(string paramName, string[] valueParam)
        {
            foreach (string param in valueParam)
            {
                if (_parameters != null && _parameters.Length > 0)
                {
                    _parameters += "&";
                }
                _parameters += String.Format("{0}={1}", paramName, HttpUtility.UrlEncode(param));
            }
        }

        public bool Secure
        {
            get { return _secure; }
            set { _secure = value; }
        }

        public string Servername
        {
            get { return _servername; }
            set { _servername = value; }
        }

        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        public string Username
        {
            get { return _username; }
            set { _username = value; }
        }

        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// Sent as POST, so the parameters form the body; the text fields are left out when null,
        /// while both flags are always sent. Returns the first "value" of the "result" elements, or
        /// null when the reply has none or cannot be parsed.
        /// </summary>
        public string StartRecording(string profileName, string sessionName, string presentableName, string description, String recordingOptions, bool timestampAlowed, bool sessionLocked)
        {
            ClearParameters();
            if (sessionName != null)
            {
                AddParameter("name", sessionName);
            }
            if (presentableName != null)
            {
                AddParameter("presentableName", presentableName);
            }
            if (description != null)
            {
                AddParameter("description", description);
            }
            AddParameter("isTimeStampAllowed", timestampAlowed);
            if (recordingOptions != null)
            {
                AddParameter("recordingOption", recordingOptions);
            }
            AddParameter("isSessionLocked", sessionLocked);

            HttpWebResponse webResponse = SendRESTRequest(String.Format("/rest/management/profiles/{0}/startrecording", profileName), false);
            string[] result = ParseXMLResponse(webResponse, "result", "value");
            webResponse.Close();

            if (result == null || result.Length == 0)
            {
                return null;
            }
            return result[0];
        }

        /// <summary>
        /// Same parameters and reply handling as StartRecording, but sent as GET, so the parameters
        /// go into the query string.
        /// </summary>
        public string StorePurePaths(string profileName, string sessionName, string recordingOptions, bool sessionLocked)
        {
            ClearParameters();
            if (sessionName != null)
            {
                AddParameter("name", sessionName);
            }
            if (recordingOptions != null)
            {
                AddParameter("recordingOption", recordingOptions);
            }
            AddParameter("isSessionLocked", sessionLocked);

            HttpWebResponse webResponse = SendRESTRequest(String.Format("/rest/management/profiles/{0}/storepurepaths", profileName), true);
            string[] result = ParseXMLResponse(webResponse, "result", "value");
            webResponse.Close();

            if (result == null || result.Length == 0)
            {
                return null;
            }
            return result[0];
        }

        public string StopRecording(string sessionName)
        {
            ClearParameters();
            if (sessionName != null)
            {
                AddParameter("sessionName", sessionName);
            }

            // The session name fills the profile slot of the path and is also sent as the
            // sessionName parameter.
            HttpWebResponse webResponse = SendRESTRequest(String.Format("/rest/management/profiles/{0}/stoprecording", sessionName), true);
            string[] result = ParseXMLResponse(webResponse, "result", "value");
            webResponse.Close();

            if (result == null || result.Length == 0)
            {
                return null;
            }
            return result[0];
        }

        public bool ClearLiveSession(string profileName)
        {
            ClearParameters();

            HttpWebResponse webResponse = SendRESTRequest(String.Format("/rest/management/profiles/{0}/clear", profileName), true);
            HttpStatusCode statusCode = webResponse.StatusCode;
            webResponse.Close();
            // Only exactly 200 counts as success; other 2xx codes give false, and error codes
            // never reach here because SendRESTRequest throws.
            return HttpStatusCode.OK == statusCode;
        }

        public string[] GetProfiles()
        {
            ClearParameters();

            HttpWebResponse webResponse = SendRESTRequest("/rest/management/profiles/", true);
            string[] result = null;
            // A success status other than 200 leaves the result null, just as an unparseable reply
            // does.
            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                result = ParseXMLResponse(webResponse, "systemprofile", "id");
            }
            webResponse.Close();

            return result;
        }

        public string[] GetConfigurations(string profileName)
        {
            ClearParameters();

            // The profile name is joined into the path by concatenation, unencoded, as in the
            // other profile calls.
            HttpWebResponse webResponse = SendRESTRequest("/rest/management/profiles/" + profileName + "/configurations", true);
            string[] result = null;
            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                result = ParseXMLResponse(webResponse, "configuration", "id");
            }
            webResponse.Close();

            return result;
        }

        public bool EnableProfile(string profileName)
        {
            ClearParameters();

            HttpWebResponse webResponse = SendRESTRequest(String.Format("/rest/management/profiles/{0}/enable", profileName), true);
            // Enable, disable and activate return whether the status was exactly 200 and read no
            // body.
            bool ok = (webResponse.StatusCode == HttpStatusCode.OK);
            webResponse.Close();
            return ok;
        }

        public bool DisableProfile(string profileName)
        {
            ClearParameters();

            HttpWebResponse webResponse = SendRESTRequest(String.Format("/rest/management/profiles/{0}/disable", profileName), true);
            bool ok = (webResponse.StatusCode == HttpStatusCode.OK);
            webResponse.Close();
            return ok;
        }

        public bool ActivateProfileConfiguration(string profileName, string configname)
        {
            ClearParameters();

            HttpWebResponse webResponse = SendRESTRequest(String.Format("/rest/management/profiles/{0}/configurations/{1}/activate", profileName, configname), true);
            bool ok = (webResponse.StatusCode == HttpStatusCode.OK);
            webResponse.Close();
            return ok;
        }

        /// <summary>
        /// Shutdown and Restart send no parameters and report only whether the status was exactly
        /// 200.
        /// </summary>
        public virtual bool Shutdown()
        {
            ClearParameters();

            HttpWebResponse webResponse = SendRESTRequest("/rest/management/server/shutdown", true);
            HttpStatusCode statusCode = webResponse.StatusCode;
            webResponse.Close();
            return HttpStatusCode.OK == statusCode;
        }

        public virtual bool Restart()
        {
            ClearParameters();

            HttpWebResponse webResponse = SendRESTRequest("/rest/management/server/restart", true);
            HttpStatusCode statusCode = webResponse.StatusCode;
            webResponse.Close();
            return HttpStatusCode.OK == statusCode;
        }

        public string CreateReport(string dashboardName, string source, string compare, string[] filter, bool includeLayout)
        {
            ClearParameters();
            // A null source or compare is still sent, as "source=" or "compare=", because these
            // parameters are added unconditionally.
            AddParameter("source", source);
            AddParameter("compare", compare);
            AddParameter("filter", filter);
            AddParameter("includeLayout", includeLayout);

            HttpWebResponse webResponse = SendRESTRequest("/rest/management/dashboard/" + dashboardName, true);
            string[] result = null;
            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                // Passing null for the node name makes ParseXMLResponse return the raw reply text,
                // so the report comes back unparsed.
                result = ParseXMLResponse(webResponse, null, null);
            }
            webResponse.Close();

            if (result == null || result.Length == 0)
            {
                return null;
            }
            return result[0];
        }

        public string CreateReportScheme(string dashboardName, bool includeLayout)
        {
            ClearParameters();
            AddParameter("includeLayout", includeLayout);

            HttpWebResponse webResponse = SendRESTRequest("/rest/management/dashboard/schema/" + dashboardName, true);
            string[] result = null;
            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                result = ParseXMLResponse(webResponse, null, null);
            }
            webResponse.Close();

            if (result == null || result.Length == 0)
            {
                return null;
            }
            return result[0];
        }

        public string GetAgents()
        {
            ClearParameters();

            // Returns the whole XML reply as one string rather than a list of agent names.
            HttpWebResponse webResponse = SendRESTRequest("/rest/management/agents", true);
            string[] result = null;
            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                result = ParseXMLResponse(webResponse, null, null);
            }
            webResponse.Close();

            if (result == null || result.Length == 0)
            {
                return null;
            }
            return result[0];
        }

        public string GetCollectors()
        {
            ClearParameters();

            HttpWebResponse webResponse = SendRESTRequest("/rest/management/collectors", true);
            string[] result = null;
            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                result = ParseXMLResponse(webResponse, null, null);
            }
            webResponse.Close();

            if (result == null || result.Length == 0)
            {
                return null;
            }
            return result[0];
        }

        public string MemoryDump(string profileName, string agentName, string hostName, string processId, string type, bool isSessionLocked)
        {
            ClearParameters();
            // Every parameter is sent even when null, as an empty value; the process id travels as
            // text.
            AddParameter("agentName", agentName);
            AddParameter("hostName", hostName);
            AddParameter("processId", processId);
            AddParameter("type", type);
            AddParameter("isSessionLocked", isSessionLocked);

            // POST, so these parameters form the request body; the first "value" of the "result"
            // elements in the reply is returned.
            HttpWebResponse webResponse = SendRESTRequest("/rest/management/profiles/" + profileName + "/memorydump", false);
            string[] result = null;
            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                result = ParseXMLResponse(webResponse, "result", "value");
            }
            webResponse.Close();

            if (result == null || result.Length == 0)
            {
                return null;
            }
            return result[0];
        }

        public string MemoryDumpCreated(string profileName, string scheduleId)
        {
            ClearParameters();

            // The scheduleId is appended as a final path segment without encoding, and no
            // parameters are sent.
            HttpWebResponse webResponse = SendRESTRequest("/rest/management/profiles/" + profileName + "/memorydumpcreated/" + scheduleId, true);
            string[] result = null;
            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                result = ParseXMLResponse(webResponse, "result", "value");
            }
            webResponse.Close();

            if (result == null || result.Length == 0)
            {
                return null;
            }
            return result[0];
        }

        public string ThreadDump(string profileName, string agentName, string hostName, string processId, bool isSessionLocked)
        {
            ClearParameters();
            AddParameter("agentName", agentName);
            AddParameter("hostName", hostName);
            AddParameter("processId", processId);
            AddParameter("isSessionLocked", isSessionLocked);

            // Same pattern as MemoryDump, without the dump type.
            HttpWebResponse webResponse = SendRESTRequest("/rest/management/profiles/" + profileName + "/threaddump", false);
            string[] result = null;
            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                result = ParseXMLResponse(webResponse, "result", "value");
            }
            webResponse.Close();

            if (result == null || result.Length == 0)
            {
                return null;
            }
            return result[0];
        }

        public string ThreadDumpCreated(string profileName, string scheduleId)
        {
            ClearParameters();

            HttpWebResponse webResponse = SendRESTRequest("/rest/management/profiles/" + profileName + "/threaddumpcreated/" + scheduleId, true);
            string[] result = null;
            if (webResponse.StatusCode == HttpStatusCode.OK)
            {
                result = ParseXMLResponse(webResponse, "result", "value");
            }
            webResponse.Close();

            if (result == null || result.Length == 0)
            {
                return null;
            }
            return result[0];
        }
    }
}
