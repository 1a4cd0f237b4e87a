// Stand-in for a Google Workspace tenant, which cannot be reached from here: OAuth consent and token
// endpoints and the Admin SDK Directory calls that this program makes. It is not a rebuild of
// Google's service: it holds one tenant, read from a JSON file, in memory on 127.0.0.1, and every
// answer comes from that tenant and the calls made to it.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace GoogleWorkspaceStandIn
{
    public class StandInServer : IDisposable
    {
        private const string DirectoryPath = "/admin/directory/v1/";

        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _codes = new HashSet<string>();
        private readonly HashSet<string> _refreshTokens = new HashSet<string>();
        private readonly HashSet<string> _accessTokens = new HashSet<string>();
        private int _lastCommandId;

        /// <summary>
        /// The tenant as it is now: customer, domains, orgunits, users, chromeosdevices, clientId, clientSecret.
        /// </summary>
        public JObject Tenant { get; }

        public string BaseUrl { get; }

        public StandInServer(string tenantJson, int port)
        {
            Tenant = JObject.Parse(tenantJson);
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: GoogleWorkspaceStandIn.exe TENANT.json PORT");
                Environment.Exit(2);
            }

            using (StandInServer server = new StandInServer(File.ReadAllText(args[0]), int.Parse(args[1])))
            {
                Console.WriteLine("Google Workspace stand-in listening on " + server.BaseUrl);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;

                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                int status = 200;
                JToken answer;

                try
                {
                    lock (Tenant)
                    {
                        answer = Answer(context);
                    }
                }
                catch (Exception exc)
                {
                    GoogleError error = exc as GoogleError ?? new GoogleError(400, exc.Message, "invalid");
                    status = error.Status;
                    answer = error.Body;
                }

                context.Response.KeepAlive = false;

                if (answer != null)
                {
                    byte[] body = Encoding.UTF8.GetBytes(answer.ToString());
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json; charset=UTF-8";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }

                context.Response.Close();
            }
        }

        private JToken Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            NameValueCollection query = request.QueryString;
            Stream input = request.Headers["Content-Encoding"] == "gzip" ? new GZipStream(request.InputStream, CompressionMode.Decompress) : request.InputStream;
            string body = new StreamReader(input).ReadToEnd();

            if (path == "/o/oauth2/auth")
            {
                CheckClient(query["client_id"], null);
                string code = Guid.NewGuid().ToString("N");
                _codes.Add(code);
                // Google shows sign-in and consent before it redirects, and it checks redirect_uri
                // against the client's registered URIs. This stub issues a code at once and
                // redirects to any redirect_uri.
                context.Response.Redirect(query["redirect_uri"] + "?code=" + code + "&state=" + Uri.EscapeDataString(query["state"] ?? ""));
                return null;
            }

            if (path == "/token")
            {
                return Token(ParseForm(body));
            }

            string auth = request.Headers["Authorization"] ?? "";

            if (!auth.StartsWith("Bearer ") || !_accessTokens.Contains(auth.Substring(7)))
            {
                throw new GoogleError(401, "Login Required.", "required");
            }

            if (!path.StartsWith(DirectoryPath))
            {
                throw new GoogleError(404, "Not Found", "notFound");
            }

            return Directory(request.HttpMethod, Uri.UnescapeDataString(path.Substring(DirectoryPath.Length)), query, body);
        }

        /// <summary>
        /// The fields of a URL-encoded form or query string.
        /// </summary>
        public static NameValueCollection ParseForm(string form)
        {
            NameValueCollection fields = new NameValueCollection();

            foreach (string field in form.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = field.Replace('+', ' ').Split(new[] { '=' }, 2);
                fields[Uri.UnescapeDataString(parts[0])] = parts.Length == 2 ? Uri.UnescapeDataString(parts[1]) : "";
            }

            return fields;
        }

        private void CheckClient(string clientId, string secret)
        {
            if (clientId != (string)Tenant["clientId"] || (secret != null && secret != (string)Tenant["clientSecret"]))
            {
                throw new GoogleError(401, "invalid_client");
            }
        }

        private JToken Token(NameValueCollection form)
        {
            CheckClient(form["client_id"], form["client_secret"] ?? "");
            string refreshToken = form["refresh_token"];

            if (form["grant_type"] == "authorization_code" && _codes.Remove(form["code"] ?? ""))
            {
                refreshToken = Guid.NewGuid().ToString("N");
                _refreshTokens.Add(refreshToken);
            }
            else if (form["grant_type"] != "refresh_token" || !_refreshTokens.Contains(refreshToken ?? ""))
            {
                throw new GoogleError(400, "invalid_grant");
            }

            string accessToken = Guid.NewGuid().ToString("N");
            // Access tokens here never expire, even though expires_in says 3600 seconds; Google
            // rejects an access token once that time has passed.
            _accessTokens.Add(accessToken);
            // Google's answer to a refresh_token grant normally omits refresh_token; this stub
            // echoes it back on every grant.
            return new JObject { ["access_token"] = accessToken, ["token_type"] = "Bearer", ["expires_in"] = 3600, ["refresh_token"] = refreshToken };
        }

        private JToken Directory(string method, string path, NameValueCollection query, string body)
        {
            Match match = Regex.Match(path, "^customers?/([^/]+)(/.*)?$");

            if (path == "users" && method == "GET")
            {
                CheckCustomer(query["customer"]);
                return Page("users", query);
            }

            if (!match.Success)
            {
                throw new GoogleError(404, "Not Found", "notFound");
            }

            CheckCustomer(match.Groups[1].Value);
            string rest = match.Groups[2].Value;
            Match device = Regex.Match(rest, "^/devices/chromeos/([^/:]+)(/action|:issueCommand)?$");

            if (rest == "" && method == "GET")
            {
                return Tenant["customer"];
            }
            if (rest == "/domains" && method == "GET")
            {
                return new JObject { ["domains"] = Tenant["domains"] };
            }
            if (rest == "/orgunits" && method == "GET")
            {
                return new JObject { ["organizationUnits"] = Tenant["orgunits"] };
            }
            if (rest == "/devices/chromeos" && method == "GET")
            {
                return Page("chromeosdevices", query);
            }
            if (rest == "/devices/chromeos/moveDevicesToOu" && method == "POST")
            {
                string orgUnitPath = query["orgUnitPath"];

                if (!Tenant["orgunits"].Any(o => (string)o["orgUnitPath"] == orgUnitPath))
                {
                    throw new GoogleError(400, "Invalid Input: orgUnitPath", "invalid");
                }

                foreach (JToken id in JObject.Parse(body)["deviceIds"])
                {
                    FindDevice((string)id)["orgUnitPath"] = orgUnitPath;
                }

                return new JValue("");
            }
            if (device.Success && method == "PUT" && device.Groups[2].Value == "")
            {
                JObject held = FindDevice(device.Groups[1].Value);
                held.Merge(JObject.Parse(body));
                return held;
            }
            if (device.Success && method == "POST")
            {
                return device.Groups[2].Value == "/action"
                    ? DeviceAction(FindDevice(device.Groups[1].Value), JObject.Parse(body))
                    : IssueCommand(FindDevice(device.Groups[1].Value), JObject.Parse(body));
            }

            throw new GoogleError(404, "Not Found", "notFound");
        }

        private void CheckCustomer(string customer)
        {
            if (customer != "my_customer" && customer != (string)Tenant["customer"]["id"])
            {
                throw new GoogleError(404, "Resource Not Found: customer", "notFound");
            }
        }

        /// <summary>
        /// One page of a list: pageToken is the index of its first item, maxResults its size (100 by default).
        /// </summary>
        private JToken Page(string list, NameValueCollection query)
        {
            JArray items = (JArray)Tenant[list];
            int first = int.Parse(query["pageToken"] ?? "0");
            int size = int.Parse(query["maxResults"] ?? "100");
            JObject page = new JObject { [list] = new JArray(items.Skip(first).Take(size)) };

            if (first + size < items.Count)
            {
                page["nextPageToken"] = (first + size).ToString();
            }

            return page;
        }

        private JObject FindDevice(string deviceId)
        {
            JObject device = Tenant["chromeosdevices"].OfType<JObject>().FirstOrDefault(d => (string)d["deviceId"] == deviceId);
            return device ?? throw new GoogleError(404, "Resource Not Found: " + deviceId, "notFound");
        }

        private JToken DeviceAction(JObject device, JObject action)
        {
            switch ((string)action["action"])
            {
                case "disable":
                    device["status"] = "DISABLED";
                    break;
                case "reenable":
                    device["status"] = "ACTIVE";
                    break;
                case "deprovision":
                    device["status"] = "DEPROVISIONED";
                    device["deprovisionReason"] = action["deprovisionReason"];
                    break;
                default:
                    throw new GoogleError(400, "Invalid Input: action", "invalid");
            }

            return new JValue("");
        }

        private JToken IssueCommand(JObject device, JObject command)
        {
            // Issued commands stay PENDING because nothing here ever changes their state, while
            // Google updates a command's state as the device acts on it.
            JObject issued = new JObject { ["commandId"] = (++_lastCommandId).ToString(), ["type"] = command["commandType"], ["state"] = "PENDING" };

            if (device["commands"] == null)
            {
                device["commands"] = new JArray();
            }

            ((JArray)device["commands"]).Add(issued);
            return new JObject { ["commandId"] = issued["commandId"] };
        }

        private class GoogleError : Exception
        {
            public int Status { get; }
            public JObject Body { get; }

            /// <summary>
            /// An OAuth error when no reason is given, else the Directory API's JSON error.
            /// </summary>
            public GoogleError(int status, string message, string reason = null) : base(message)
            {
                Status = status;
                Body = reason == null
                    ? new JObject { ["error"] = message }
                    : new JObject { ["error"] = new JObject { ["code"] = status, ["message"] = message, ["errors"] = new JArray(new JObject { ["message"] = message, ["domain"] = "global", ["reason"] = reason }) } };
            }
        }
    }
}
