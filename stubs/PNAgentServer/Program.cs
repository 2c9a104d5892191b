// Stand-in for the PNAgent web service. It listens on 127.0.0.1 at the port of its first argument
// and builds every reply from its data file (second argument, else pnagent-data.xml beside it),
// which it reads again for each request: users, apps, sessions and the settings of config.xml.
// It serves config.xml, app data (RequestAppData), launch files (PNAgentResourceRequest: an ICA
// file for ica30, a RADE launch document for rade) and reconnect data
// (RequestReconnectSessionData), and on change_password.aspx sets a user's new password
// (RequestChangePassword), which it writes back to the data file. Requests carry credentials; a
// request to a smartcard location counts as the card holder. Each request is logged on standard
// output as one line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace PNAgentServer
{
    /// <summary>
    /// Main takes the port and an optional data file and hands them to Service. Service's Run
    /// answers requests one at a time on the listening thread. Handle reloads the data file into
    /// data before every request, so Config, Authenticate and the reply builders read one fresh
    /// copy, and ChangePassword saves that copy back. Any path other than config.xml must lie under
    /// Root and end in .aspx; its body is parsed and the user authenticated before it is routed by
    /// request element. A ServiceError becomes a status code with DPErrorId and retry headers; any
    /// other exception aborts the response.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: PNAgentServer <port> [data file]");
                return 2;
            }
            string data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pnagent-data.xml");
            new Service(data).Run(int.Parse(args[0]));
            return 0;
        }
    }

    /// <summary>A refused request: the HTTP status and the DPErrorId the client reads.</summary>
    internal class ServiceError : Exception
    {
        public ServiceError(HttpStatusCode status, string errorId, string message)
            : base(message)
        {
            Status = status;
            ErrorId = errorId;
        }

        public HttpStatusCode Status { get; }
        public string ErrorId { get; }
        public int RetryAfter { get; set; }
        public string RetryKey { get; set; }
    }

    internal class Service
    {
        private const string Root = "/Obrotro/PNAgent/";
        private readonly string dataFile;
        private XElement data;

        public Service(string dataFile)
        {
            this.dataFile = dataFile;
        }

        public void Run(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("PNAgentServer listening on http://127.0.0.1:" + port + Root + "config.xml");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error " + e.Message);
                    context.Response.Abort();
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            data = XDocument.Load(dataFile, LoadOptions.PreserveWhitespace).Root;
            string path = context.Request.Url.AbsolutePath;
            string log = context.Request.HttpMethod + " " + path;
            string reply;
            try
            {
                if (path.Equals(Root + "config.xml", StringComparison.OrdinalIgnoreCase))
                {
                    reply = ConfigXml();
                }
                else if (!path.StartsWith(Root, StringComparison.OrdinalIgnoreCase) || !path.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ServiceError(HttpStatusCode.NotFound, null, "Not found");
                }
                else
                {
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        body = reader.ReadToEnd();
                    XElement request = Parse(body);
                    XElement change = path.EndsWith("/change_password.aspx", StringComparison.OrdinalIgnoreCase)
                        ? request.Descendants("RequestChangePassword").FirstOrDefault() : null;
                    XElement user = Authenticate(request, path.IndexOf("smartcard", StringComparison.OrdinalIgnoreCase) >= 0, change != null);
                    log += " user=" + (string)user.Attribute("name");
                    reply = change != null ? ChangePassword(change, user, ref log) : Answer(request, user, ref log);
                }
            }
            catch (ServiceError e)
            {
                Console.WriteLine(log + " -> " + (int)e.Status + " " + e.ErrorId);
                if (e.ErrorId != null)
                    context.Response.Headers["DPErrorId"] = e.ErrorId;
                if (e.RetryKey != null)
                {
                    context.Response.Headers["Retry-After"] = e.RetryAfter.ToString();
                    context.Response.Headers["RetryKey"] = e.RetryKey;
                }
                context.Response.StatusCode = (int)e.Status;
                context.Response.Close(Encoding.UTF8.GetBytes(e.Message), false);
                return;
            }
            Console.WriteLine(log + " -> 200");
            context.Response.ContentType = path.EndsWith(".xml") ? "text/xml" : "application/octet-stream";
            context.Response.Close(Encoding.UTF8.GetBytes(reply), false);
        }

        private static XElement Parse(string body)
        {
            try
            {
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(new StringReader(body), settings))
                    return XElement.Load(reader);
            }
            catch (XmlException e)
            {
                throw new ServiceError(HttpStatusCode.BadRequest, null, e.Message);
            }
        }

        private XElement Config
        {
            get { return data.Element("Config"); }
        }

        private string Setting(string element, string attribute)
        {
            XElement e = Config.Element(element);
            return e == null ? null : (string)e.Attribute(attribute);
        }

        /// <summary>
        /// config.xml. Its locations name the server of the data file; the client rewrites them
        /// to the host it fetched the config from. defaultLocations="false" leaves out the plain
        /// Location of each request.
        /// </summary>
        private string ConfigXml()
        {
            string server = "http://" + (string)Config.Attribute("serverName") + Root;
            bool defaults = (string)Config.Attribute("defaultLocations") != "false";
            Func<string, XElement> locations = name => new XElement(name,
                defaults ? new XElement("Location", server + name.ToLowerInvariant() + ".aspx") : null,
                new XElement("Integrated_Location", server + "integrated_" + name.ToLowerInvariant() + ".aspx"),
                new XElement("Smartcard_Location", server + "smartcard_" + name.ToLowerInvariant() + ".aspx"));
            var logon = new XElement("Logon",
                ((string)Config.Attribute("logon")).Split(',').Select(m => new XElement("LogonMethod", m.Trim())),
                new XElement("EnableSavePassword", (string)Config.Attribute("savePassword") ?? "false"),
                new XElement("EnableKerberos", (string)Config.Attribute("kerberos") ?? "false"));
            if (Setting("Smartcard", "autoLogon") != null)
                logon.Add(new XElement("EnableSmartcardPromptAutoLogon", new XAttribute("onremove", Setting("Smartcard", "onremove")), Setting("Smartcard", "autoLogon")));
            var config = new XElement("PNAgent_Configuration",
                new XElement("Request", locations("Enumeration"), locations("Resource"), locations("Reconnect"),
                    new XElement("Change_Password", new XElement("Location", server + "change_password.aspx"))),
                logon,
                new XElement("ChangePassword", new XElement("Allow", Setting("ChangePassword", "allow")), new XElement("Method", Setting("ChangePassword", "method"))),
                new XElement("FolderDisplay",
                    new XElement("StartMenuDisplay", new XElement("Enabled", Setting("FolderDisplay", "startMenu")), new XElement("RootFolder", Setting("FolderDisplay", "rootFolder"))),
                    new XElement("DesktopDisplay", new XElement("Enabled", Setting("FolderDisplay", "desktop")))),
                new XElement("ReconnectOptions",
                    new XElement("ReconnectFromLogon", new XElement("Disconnected", Setting("ReconnectOptions", "logonDisconnected")), new XElement("Active", Setting("ReconnectOptions", "logonActive"))),
                    new XElement("ReconnectFromButton", new XElement("Disconnected", Setting("ReconnectOptions", "buttonDisconnected")), new XElement("Active", Setting("ReconnectOptions", "buttonActive")))));
            return new XDocument(new XDeclaration("1.0", "UTF-8", null), config).Declaration + "\n" + config;
        }

        /// <summary>
        /// The user whose credentials the request carries, or the card holder. A user whose
        /// password must change is refused unless the request changes it.
        /// </summary>
        private XElement Authenticate(XElement request, bool smartcard, bool changingPassword)
        {
            IEnumerable<XElement> users = data.Element("Users").Elements("User");
            XElement user;
            if (smartcard)
            {
                user = users.FirstOrDefault(u => (string)u.Attribute("cardHolder") == "true");
            }
            else
            {
                XElement credentials = request.Descendants("Credentials").FirstOrDefault();
                string name = credentials == null ? null : (string)credentials.Element("UserName");
                string domain = credentials == null ? null : (string)credentials.Element("Domain");
                string password = credentials == null ? null : (string)credentials.Element("Password");
                user = users.FirstOrDefault(u => string.Equals((string)u.Attribute("name"), name, StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrEmpty(domain) || string.Equals((string)u.Attribute("domain"), domain, StringComparison.OrdinalIgnoreCase))
                    && (string)u.Attribute("password") == password);
            }
            if (user == null)
                throw new ServiceError(HttpStatusCode.Forbidden, "CharlotteErrorBadCredentials", "Logon failed");
            string error = (string)user.Attribute("error");
            if (error != null && !(changingPassword && error == "CharlotteErrorCredentialsMustChange"))
                throw new ServiceError(HttpStatusCode.Forbidden, error, "Logon refused");
            return user;
        }

        private string Answer(XElement request, XElement user, ref string log)
        {
            XElement appData = request.Descendants("RequestAppData").FirstOrDefault();
            if (appData != null)
                return AppData(appData, ref log);
            XElement reconnect = request.Descendants("RequestReconnectSessionData").FirstOrDefault();
            if (reconnect != null)
                return Sessions(reconnect, user, ref log);
            if (request.Name == "PNAgentResourceRequest")
                return LaunchFile(request, user, ref log);
            throw new ServiceError(HttpStatusCode.BadRequest, null, "Unknown request " + request.Name);
        }

        /// <summary>Sets the user's new password in the data file and drops a must-change error.</summary>
        private string ChangePassword(XElement request, XElement user, ref string log)
        {
            log += " change-password";
            user.SetAttributeValue("password", (string)request.Element("NewPassword"));
            user.SetAttributeValue("error", null);
            data.Document.Save(dataFile, SaveOptions.DisableFormatting);
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                new XElement("NFuseProtocol", new XAttribute("version", "4.1"), new XElement("ResponseChangePassword"));
        }

        private static string Reply(string name, IEnumerable<XElement> items)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                new XElement("NFuseProtocol", new XAttribute("version", "4.1"), new XElement(name, new XElement("AppDataSet", items)));
        }

        private string AppData(XElement request, ref string log)
        {
            XElement scope = request.Element("Scope");
            bool prelaunch = scope != null && scope.Value == "Prelaunch";
            string name = (string)request.Element("AppName");
            var details = new HashSet<string>(request.Elements("DesiredDetails").Select(d => d.Value));
            var sizes = new HashSet<int>(request.Elements("DesiredIconData").Select(d => (int)d.Attribute("size")));
            log += " scope=" + (prelaunch ? "Prelaunch" : "all") + (name == null ? "" : " app=" + name) +
                " details=" + string.Join(",", request.Elements().Where(e => e.Name == "DesiredDetails" || e.Name == "DesiredIconData")
                    .Select(e => e.Name == "DesiredDetails" ? e.Value : (string)e.Attribute("size")));
            IEnumerable<XElement> apps = data.Element("Apps").Elements("App")
                .Where(a => ((string)a.Attribute("prelaunch") == "true") == prelaunch && (name == null || (string)a.Attribute("inName") == name));
            return Reply("ResponseAppData", apps.Select(app => AppDataOf(app, details, sizes)));
        }

        private static XElement AppDataOf(XElement app, HashSet<string> details, HashSet<int> sizes)
        {
            string type = (string)app.Attribute("type");
            XElement settings = type == "content"
                ? new XElement("ContentSettings", new XElement("ContentAddress", (string)app.Attribute("address")))
                : new XElement("Settings", new XAttribute("appisdisabled", (string)app.Attribute("disabled") ?? "false"),
                    new XAttribute("appisdesktop", type == "desktop" ? "true" : "false"));
            settings.Add(new XElement("Folder", (string)app.Attribute("folder")), new XElement("Description", (string)app.Attribute("description")));
            var result = new XElement("AppData",
                new XElement("InName", (string)app.Attribute("inName")),
                new XElement("FName", (string)app.Attribute("name")),
                new XElement("Details", settings),
                ((string)app.Attribute("clientTypes")).Split(',').Select(t => new XElement("ClientType", t)));
            foreach (int size in sizes.Where(s => details.Contains("icon-info")))
                result.Add(new XElement("IconData", new XAttribute("size", size), new XAttribute("bpp", 32), new XAttribute("format", "raw"),
                    RawIcon((string)app.Attribute("iconColor"), size)));
            if (details.Contains("file-type"))
            {
                result.Add(app.Elements("FileType").Select(ft => new XElement("FileType", new XAttribute("name", (string)ft.Attribute("name")),
                    new XElement("Description", (string)ft.Attribute("description")),
                    new XElement("Parameters", (string)ft.Attribute("parameters")),
                    ft.Elements("Ext").Select(ext => new XElement("FileExtension", ext.Value)))));
            }
            if (details.Contains("rade-offline-mode") && app.Attribute("offlineMode") != null)
                result.Add(new XElement("RadeOfflineMode", (string)app.Attribute("offlineMode")));
            return result;
        }

        /// <summary>A square of the app's colour (RRGGBB) as base64 of 32-bit BGRA pixels.</summary>
        private static string RawIcon(string color, int size)
        {
            int rgb = Convert.ToInt32(color ?? "808080", 16);
            var pixels = new byte[size * size * 4];
            for (int i = 0; i < pixels.Length; i += 4)
            {
                pixels[i] = (byte)rgb;
                pixels[i + 1] = (byte)(rgb >> 8);
                pixels[i + 2] = (byte)(rgb >> 16);
                pixels[i + 3] = 0xFF;
            }
            return Convert.ToBase64String(pixels);
        }

        private XElement App(string inName)
        {
            XElement app = data.Element("Apps").Elements("App").FirstOrDefault(a => (string)a.Attribute("inName") == inName);
            if (app == null)
                throw new ServiceError(HttpStatusCode.NotFound, "AppRemoved", "No app " + inName);
            return app;
        }

        /// <summary>
        /// An ICA file, or a RADE launch document. A busy app first answers ResourceUnavailable
        /// with its Retry-After and a RetryKey that a retry passes back.
        /// </summary>
        private string LaunchFile(XElement request, XElement user, ref string log)
        {
            string inName = (string)request.Element("Resource");
            string clientType = (string)request.Element("ClientType");
            string session = (string)request.Element("SessionId");
            log += " launch=" + inName + " client=" + clientType + (session == null ? "" : " session=" + session);
            XElement app = App(inName);
            string retryKey = "retry-" + inName;
            if (app.Attribute("busy") != null && (string)request.Element("retryKey") != retryKey)
                throw new ServiceError(HttpStatusCode.ServiceUnavailable, "ResourceUnavailable", "Busy") { RetryAfter = (int)app.Attribute("busy"), RetryKey = retryKey };
            if (!((string)app.Attribute("clientTypes")).Split(',').Contains(clientType))
                throw new ServiceError(HttpStatusCode.BadRequest, null, inName + " has no " + clientType + " client");
            if (clientType == "rade")
            {
                return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + new XElement("RadeLaunch",
                    new XElement("Resource", inName), new XElement("ContentAddress", (string)app.Attribute("address")),
                    new XElement("User", (string)user.Attribute("name")), new XElement("Ticket", Guid.NewGuid().ToString("N")));
            }
            XElement host = session == null ? null : data.Element("Sessions").Elements("Session").FirstOrDefault(s => (string)s.Attribute("id") == session);
            return string.Join("\r\n", "[WFClient]", "Version=2", "", "[ApplicationServers]", inName + "=", "",
                "[" + inName + "]", "Address=" + (host == null ? (string)app.Attribute("host") : (string)host.Attribute("host")),
                "InitialProgram=#" + inName, "LogonTicket=" + Guid.NewGuid().ToString("N"), "TransportDriver=TCP/IP", "");
        }

        private string Sessions(XElement request, XElement user, ref string log)
        {
            var states = new HashSet<string>(request.Elements("SessionType").Select(t => t.Value));
            log += " sessions=" + string.Join(",", states);
            IEnumerable<XElement> sessions = data.Element("Sessions").Elements("Session")
                .Where(s => (string)s.Attribute("user") == (string)user.Attribute("name") && states.Contains((string)s.Attribute("state")));
            return Reply("ResponseReconnectSessionData", sessions.Select(s => new XElement("AppData",
                new XElement("InName", (string)s.Attribute("inName")),
                new XElement("SessionId", (string)s.Attribute("id")),
                new XElement("HostId", (string)s.Attribute("host")))));
        }
    }
}
