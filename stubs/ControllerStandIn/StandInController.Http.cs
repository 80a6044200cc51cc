// The controller stand-in's web management: a small HTTP server of its own on port 80 and HTTPS on
// 443. HTTP serves the pages of the older web management behind Basic authentication against Users:
// the security pages (security.ssi, admin.ssi) with their form posts, which switch the runtime's
// port authentication, and the disk-info page of its drives. HTTPS serves the JSON login and the
// config-tool calls of the newer one, answered by the config tools of StandInController.ConfigTools.cs;
// without a login only the reading tools (get_*) answer. HTTPS needs the certificate
// StandInController.pfx beside this assembly (run-tests.sh makes it and has Mono trust it); without
// it only HTTP runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ControllerStandIn
{
    public partial class StandInController
    {
        /// <summary>The certificate of the HTTPS server, a PFX without password.</summary>
        public static string HttpsCertificateFile { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StandInController.pfx");

        /// <summary>The second box on the security page: SERWOLOG on security.ssi, WEBAUTH on admin.ssi.</summary>
        public bool WbmSecondaryOption { get; set; } = true;

        private TcpListener _httpListener;
        private TcpListener _httpsListener;
        private X509Certificate2 _httpsCertificate;
        /// <summary>Session cookie to CSRF token of each web-management login.</summary>
        private readonly Dictionary<string, string> _wbmSessions = new Dictionary<string, string>();

        private class HttpRequest
        {
            public string Method;
            public string Path;
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string Body;
        }

        private class HttpResponse
        {
            public int Status = 200;
            public string ContentType = "text/html";
            public string Body = "";
            public List<string> Headers = new List<string>();
        }

        partial void StartHttp()
        {
            _httpListener = StartHttpListener(80, false);
            if (File.Exists(HttpsCertificateFile))
            {
                _httpsCertificate = new X509Certificate2(HttpsCertificateFile, "");
                _httpsListener = StartHttpListener(443, true);
            }
        }

        partial void StopHttp()
        {
            _httpListener?.Stop();
            _httpsListener?.Stop();
        }

        private TcpListener StartHttpListener(int port, bool secure)
        {
            var listener = new TcpListener(Address, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = listener.AcceptTcpClient();
                        new Thread(() => ServeHttp(client, secure)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { /* stopped */ }
            }) { IsBackground = true, Name = (secure ? "HTTPS " : "HTTP ") + Address }.Start();
            return listener;
        }

        /// <summary>Answers one request and closes the connection.</summary>
        private void ServeHttp(TcpClient client, bool secure)
        {
            try
            {
                using (client)
                {
                    if (!Online)
                        return;
                    Stream stream = client.GetStream();
                    stream.ReadTimeout = 10000;
                    if (secure)
                    {
                        var ssl = new SslStream(stream);
                        ssl.AuthenticateAsServer(_httpsCertificate, false, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);
                        stream = ssl;
                    }
                    var request = ReadHttpRequest(stream);
                    if (request == null)
                        return;
                    var response = secure ? AnswerWbm(request) : AnswerWebPage(request);
                    var body = Encoding.UTF8.GetBytes(response.Body);
                    // The reason phrase is the name of the HttpStatusCode value, so a 404 is sent
                    // as "NotFound" rather than the usual "Not Found".
                    var head = new StringBuilder()
                        .Append("HTTP/1.1 ").Append(response.Status).Append(' ').Append(((HttpStatusCode)response.Status).ToString()).Append("\r\n")
                        .Append("Content-Type: ").Append(response.ContentType).Append("\r\n")
                        .Append("Content-Length: ").Append(body.Length).Append("\r\n")
                        .Append("Connection: close\r\n");
                    foreach (var header in response.Headers)
                        head.Append(header).Append("\r\n");
                    var headBytes = Encoding.ASCII.GetBytes(head.Append("\r\n").ToString());
                    stream.Write(headBytes, 0, headBytes.Length);
                    stream.Write(body, 0, body.Length);
                    stream.Flush();
                }
            }
            catch (Exception) { /* the client went away */ }
        }

        private static HttpRequest ReadHttpRequest(Stream stream)
        {
            var lines = new List<string>();
            var line = new StringBuilder();
            while (true)
            {
                var b = stream.ReadByte();
                if (b < 0)
                    return null;
                if (b == '\n')
                {
                    if (line.Length == 0)
                        break;
                    lines.Add(line.ToString());
                    line.Clear();
                }
                else if (b != '\r')
                    line.Append((char)b);
            }
            var requestLine = lines[0].Split(' ');
            var request = new HttpRequest { Method = requestLine[0], Path = requestLine[1].Split('?')[0] };
            foreach (var header in lines.Skip(1).Select(x => x.Split(new[] { ':' }, 2)).Where(x => x.Length == 2))
                request.Headers[header[0].Trim()] = header[1].Trim();
            if (request.Headers.TryGetValue("Expect", out var expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                var proceed = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(proceed, 0, proceed.Length);
            }
            // This stub reads a request body only by its Content-Length. A chunked request body,
            // which HTTP/1.1 servers accept, has no Content-Length, so here it is left unread and
            // the body is empty.
            var body = new byte[request.Headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
            for (int read = 0, n; read < body.Length; read += n)
                if ((n = stream.Read(body, read, body.Length - read)) <= 0)
                    return null;
            request.Body = Encoding.UTF8.GetString(body);
            return request;
        }

        // ---- HTTP: the pages of the older web management ----

        /// <summary>The security pages: path, form script, the secondary option's name.</summary>
        private static readonly string[][] SecurityPages =
        {
            new[] { "/webserv/cplcfg/security.ssi", "/SETPLCAUTH", "SERWOLOG" },
            new[] { "/wbm/cplcfg/admin.ssi", "/SETAUTH", "WEBAUTH" },
        };

        private HttpResponse AnswerWebPage(HttpRequest request)
        {
            var page = SecurityPages.FirstOrDefault(x => request.Method == "GET" ? x[0] == request.Path : x[1] == request.Path);
            var diskInfo = request.Method == "GET" && (request.Path == "/webserv/cplcfg/diskinfo.ssi" || request.Path == "/wbm/cplcfg/diskinfo.ssi");
            if (page == null && !diskInfo)
                return new HttpResponse { Status = 404, Body = "<html><body>Not found</body></html>" };

            var authorization = request.Headers.TryGetValue("Authorization", out var value) && value.StartsWith("Basic ")
                ? Encoding.UTF8.GetString(Convert.FromBase64String(value.Substring(6))).Split(new[] { ':' }, 2) : null;
            if (authorization == null || authorization.Length != 2 || !Users.TryGetValue(authorization[0], out var password) || password != authorization[1])
            {
                var refused = new HttpResponse { Status = 401, Body = "<html><body>Unauthorized</body></html>" };
                refused.Headers.Add("WWW-Authenticate: Basic realm=\"Web-based Management\"");
                return refused;
            }

            if (diskInfo)
                return new HttpResponse { Body = DiskInfoPage() };
            if (request.Method == "POST")
            {
                var fields = request.Body.Split('&').Select(x => x.Split(new[] { '=' }, 2)[0]).ToList();
                RuntimeAuthentication = fields.Contains("PLCAUTH");
                WbmSecondaryOption = fields.Contains(page[2]);
                var moved = new HttpResponse { Status = 302 };
                moved.Headers.Add("Location: " + page[0]);
                return moved;
            }
            return new HttpResponse
            {
                Body = "<html><body><form method=\"POST\" action=\"" + page[1] + "\">"
                    + "<input type=\"checkbox\" name=\"PLCAUTH\" value=\"ON\"" + (RuntimeAuthentication ? " CHECKED" : "") + ">Port authentication"
                    + "<input type=\"checkbox\" name=\"" + page[2] + "\" value=\"ON\"" + (WbmSecondaryOption ? " CHECKED" : "") + ">" + page[2]
                    + "<input type=\"submit\" name=\"SUBMIT\" value=\"SUBMIT\"></form></body></html>",
            };
        }

        /// <summary>
        /// A table in the third block of the page, sizes in kB: the drives A: and S: (while a card is
        /// in) of a 750, the folder of a PFC.
        /// </summary>
        private string DiskInfoPage()
        {
            var rows = new StringBuilder();
            Action<string, string, long> row = (name, folder, sizeKb) =>
            {
                var usedKb = !Directory.Exists(folder) ? 0 : Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) / 1024;
                rows.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td></tr>", name, sizeKb, usedKb, Math.Max(0, sizeKb - usedKb));
            };
            if (IsPfc)
                row("/", RootFolder, DiskSizeKb);
            else
                foreach (var drive in DriveSizes.Keys.Where(x => PlcRoot(x) != null))
                    row(drive + ":", PlcRoot(drive), DriveSizes[drive] / 1024);
            return "<html><body><div>Web-based Management</div><div>Disk information</div><div><table>"
                + "<tr><th>Drive</th><th>Total (kB)</th><th>Used (kB)</th><th>Free (kB)</th></tr>"
                + rows + "</table></div></body></html>";
        }

        // ---- HTTPS: the JSON calls of the newer web management ----

        private HttpResponse AnswerWbm(HttpRequest request)
        {
            var json = new HttpResponse { ContentType = "application/json" };
            if (request.Method != "POST" || (request.Path != "/wbm/php/authentication/login.php" && request.Path != "/wbm/php/parameter/configtools.php"))
                return new HttpResponse { Status = 404, Body = "<html><body>Not found</body></html>" };
            var body = JObject.Parse(request.Body);

            if (request.Path.EndsWith("/login.php"))
            {
                var user = (string)body["username"];
                if (user == null || !Users.TryGetValue(user, out var password) || password != (string)body["password"])
                {
                    json.Body = JsonConvert.SerializeObject(new { status = 20, errorText = "Wrong username or password" });
                    return json;
                }
                var session = Guid.NewGuid().ToString("N");
                var token = Guid.NewGuid().ToString("N");
                lock (_wbmSessions)
                    _wbmSessions[session] = token;
                json.Headers.Add("Set-Cookie: PHPSESSID=" + session + "; path=/");
                json.Body = JsonConvert.SerializeObject(new { status = 0, csrfToken = token, username = user });
                return json;
            }

            var cookie = (request.Headers.TryGetValue("Cookie", out var cookies) ? cookies : "").Split(';', ',')
                .Select(x => x.Trim().Split(new[] { '=' }, 2)).FirstOrDefault(x => x.Length == 2 && x[0] == "PHPSESSID");
            string sessionToken = null;
            lock (_wbmSessions)
                if (cookie != null) _wbmSessions.TryGetValue(cookie[1], out sessionToken);
            var loggedIn = sessionToken != null && body["csrfToken"]?.Type == JTokenType.String && (string)body["csrfToken"] == sessionToken;

            var responses = new JArray();
            foreach (var call in ((JObject)body["aDeviceParams"]).Properties().OrderBy(x => x.Name).Select(x => (JObject)x.Value))
            {
                var name = (string)call["name"];
                if (!loggedIn && !name.StartsWith("get_"))
                    return new HttpResponse { Status = 403, Body = "<html><body>Forbidden</body></html>" };
                var output = new StringBuilder();
                var args = new[] { ConfigToolFolder + name.Replace("/", "") }.Concat(call["parameter"].Select(x => (string)x)).ToArray();
                var exit = RunConfigTool(args, output) ?? 127;
                var text = output.ToString().TrimEnd('\n');
                responses.Add(new JObject
                {
                    ["status"] = exit,
                    ["resultString"] = exit != 0 ? null : (bool?)call["multiline"] == true ? text : text.Split('\n')[0],
                    ["errorString"] = exit != 0 ? name + ": exit status " + exit : "",
                    ["dataId"] = call["dataId"],
                });
            }
            json.Body = new JObject { ["aDeviceResponse"] = responses }.ToString(Formatting.None);
            return json;
        }
    }
}
