// Stand-in for the outside servers the add-ins talk to: the office's business server (JSON-RPC at
// /jsonrpc, see Records.cs and Chat.cs), the sign-in token endpoint, the cloud drive, the signing
// service (/director/sign) and the add-ins' update list (versions.json). It answers only the calls
// the add-ins make, each computed from the request and from the data it keeps in its data folder
// (state.json, seeded from StandInSeed.json; drive/ and signatures/ hold what it was sent).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public sealed partial class StandInServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _gate = new object();
        private JObject _db;

        public string Url { get; private set; }
        public string DataFolder { get; private set; }
        /// <summary>The live settings (credentials, addin_version, api_version, reply_delay_ms, ...).</summary>
        public JObject Settings { get { return (JObject)_db["settings"]; } }

        public static void Main(string[] args)
        {
            var server = Start(args.Length > 0 ? int.Parse(args[0]) : 8069,
                args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            Console.WriteLine("Stand-in server at " + server.Url + ", data in " + server.DataFolder);
            Console.WriteLine("Connection: URL " + server.Url + ", database " + server.Settings["database"] + ", user " + server.Settings["user"] + ", token " + server.Settings["token"]);
            Console.WriteLine("Addresses: " + string.Join(" ", Addresses(server.Url).Select(a => a.Key + "=" + a.Value)));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>The four fixed outside addresses of the add-ins, pointed at this server.</summary>
        public static IDictionary<string, string> Addresses(string url)
        {
            return new Dictionary<string, string> {
                { "AZURE_TOKEN_URL", url + "/oauth2/v2.0/token" }, { "AZURE_REQ_URL", url + "/v1.0/" },
                { "DOCUMENT_CREATOR_URL", url }, { "ManifestUrl", url + "/versions.json" } };
        }

        public static StandInServer Start(int port, string dataFolder)
        {
            var server = new StandInServer { Url = "http://127.0.0.1:" + port, DataFolder = Path.GetFullPath(dataFolder) };
            server.Load();
            server._listener.Prefixes.Add(server.Url + "/");
            server._listener.Start();
            new Thread(server.Listen) { IsBackground = true }.Start();
            return server;
        }

        public void Stop()
        {
            lock (_gate) { if (_listener.IsListening) _listener.Stop(); }
        }

        public void Dispose() { Stop(); }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            int status = 200;
            JToken reply;
            try
            {
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath), verb = context.Request.HttpMethod;
                lock (_gate) reply = Route(verb, path, body.ToArray(), context.Request.Headers["Authorization"], out status);
            }
            catch (Exception ex) { status = 500; reply = new JObject { ["error"] = ex.Message }; }
            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception) { }
        }

        private JToken Route(string verb, string path, byte[] body, string authorization, out int status)
        {
            status = 200;
            string text = Encoding.UTF8.GetString(body);
            if (path == "/jsonrpc" && verb == "POST") return JsonRpc(text);
            if (path.TrimEnd('/').EndsWith("/token") && verb == "POST") return Token(text, out status);
            if (path.Contains("/drives/")) return Drive(verb, path, body, authorization, out status);
            if (path == "/director/sign" && verb == "POST") return Sign(text, out status);
            if (path.EndsWith("/versions.json") && verb == "GET") return Versions();
            status = 404;
            return new JObject { ["error"] = "Nothing answers " + verb + " " + path };
        }

        internal static JObject Parse(string json)
        {
            return JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        private void Load()
        {
            string state = Path.Combine(DataFolder, "state.json");
            Directory.CreateDirectory(DataFolder);
            if (File.Exists(state)) { _db = Parse(File.ReadAllText(state)); return; }
            _db = Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(new Uri(typeof(StandInServer).Assembly.CodeBase).LocalPath), "StandInSeed.json")));
            // A seeded template version gets its .docx built from its paragraphs.
            foreach (JObject version in Records("fendefen_dts.fendefen_dt_version").Where(v => v["document_text"] != null))
            {
                version["document"] = Convert.ToBase64String(Docx(version["document_text"].Select(p => (string)p)));
                version.Remove("document_text");
            }
            foreach (JObject project in Records("project.project"))
                Directory.CreateDirectory(ItemPath((string)project["fendefen_onedrive_folder_id"]));
            Save();
        }

        private void Save()
        {
            File.WriteAllText(Path.Combine(DataFolder, "state.json"), _db.ToString());
        }

        /// <summary>A minimal WordprocessingML package with one paragraph per line.</summary>
        private static byte[] Docx(IEnumerable<string> paragraphs)
        {
            const string head = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";
            var memory = new MemoryStream();
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            {
                Action<string, string> part = (name, xml) =>
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) writer.Write(head + xml);
                };
                part("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
                part("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
                part("word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                    + string.Concat(paragraphs.Select(p => "<w:p><w:r><w:t xml:space=\"preserve\">" + SecurityElement.Escape(p) + "</w:t></w:r></w:p>"))
                    + "</w:body></w:document>");
            }
            return memory.ToArray();
        }

        /// <summary>Sign-in: a refresh token the business server holds buys an access token for the drive.</summary>
        private JToken Token(string body, out int status)
        {
            var form = new Dictionary<string, string>();
            foreach (string pair in body.Split('&'))
            {
                string[] kv = pair.Split(new[] { '=' }, 2);
                form[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
            }
            string refresh = Records("ir.config_parameter").Where(r => (string)r["key"] == "fendefen.onedrive.refreshtoken").Select(r => (string)r["value"]).FirstOrDefault();
            string grant, given;
            // Only grant_type and refresh_token are checked in this stub; client_id, client_secret
            // and scope are ignored, whereas the Microsoft identity platform token endpoint
            // requires a client_id.
            if (!form.TryGetValue("grant_type", out grant) || grant != "refresh_token" || !form.TryGetValue("refresh_token", out given) || given != refresh)
            {
                status = 400;
                return new JObject { ["error"] = "invalid_grant", ["error_description"] = "The refresh token is not valid." };
            }
            string access = "access-" + Guid.NewGuid().ToString("N");
            ((JArray)_db["access_tokens"]).Add(access);
            Save();
            status = 200;
            return new JObject { ["token_type"] = "Bearer", ["expires_in"] = 3600, ["access_token"] = access, ["refresh_token"] = refresh };
        }

        /// <summary>
        /// A drive item's id is its drive, '!', then its path with '~' between folders
        /// (the seeded project folders are "OFFICE1!Novak-v-Horvat" and so on).
        /// </summary>
        private string ItemPath(string id)
        {
            int bang = id == null ? -1 : id.IndexOf('!');
            if (bang <= 0) return null;
            var parts = new[] { id.Substring(0, bang) }.Concat(id.Substring(bang + 1).Split('~')).ToArray();
            return parts.Any(p => p == "" || p == "." || p == ".." || p.IndexOfAny(new[] { '/', '\\' }) >= 0) ? null : Path.Combine(DataFolder, "drive", Path.Combine(parts));
        }

        private JToken Drive(string verb, string path, byte[] body, string authorization, out int status)
        {
            Func<string, string, JToken> fail = (what, message) => new JObject { ["error"] = new JObject { ["code"] = what, ["message"] = message } };
            // Any token ever added to access_tokens is accepted for good in this stub, even though
            // the token reply says expires_in 3600; the real service stops taking an access token
            // once its lifetime ends.
            if (authorization == null || !_db["access_tokens"].Any(t => "Bearer " + (string)t == authorization))
            { status = 401; return fail("InvalidAuthenticationToken", "Access token is empty or not valid."); }
            // Only two call shapes are answered here: POST to an item's /children, which makes a
            // folder, and PUT to an item's :/name:/content, which writes a file. Microsoft Graph
            // treats the item ids it issues as opaque, whereas this stub needs an id that starts
            // with the drive id and '!' and maps to a folder that already exists on disk.
            var call = Regex.Match(path, @"/drives/([^/]+)/items/(.+?)(?:/children|:/(.+):/content)$");
            string folder = call.Success && call.Groups[2].Value.StartsWith(call.Groups[1].Value + "!") ? ItemPath(call.Groups[2].Value) : null;
            if (folder == null || !Directory.Exists(folder)) { status = 404; return fail("itemNotFound", "The resource could not be found."); }
            string name = call.Groups[3].Success ? call.Groups[3].Value : (string)Parse(Encoding.UTF8.GetString(body))["name"];
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(new[] { '/', '\\', '~' }) >= 0 || name.Trim('.') == "")
            { status = 400; return fail("invalidRequest", "The name '" + name + "' is not allowed."); }
            bool isFolder = !call.Groups[3].Success;
            if (isFolder && verb == "POST") Directory.CreateDirectory(Path.Combine(folder, name));
            else if (!isFolder && verb == "PUT") File.WriteAllBytes(Path.Combine(folder, name), body);
            else { status = 405; return fail("invalidRequest", verb + " is not supported here."); }
            // The status is always 201 here, even when PUT overwrites an existing file; Microsoft
            // Graph answers 200 when it replaces an existing file.
            status = 201;
            string id = call.Groups[2].Value + "~" + name;
            // The item's web address is where it is stored.
            return new JObject { ["id"] = id, ["name"] = name, ["webUrl"] = new Uri(ItemPath(id)).AbsoluteUri, [isFolder ? "folder" : "file"] = new JObject() };
        }

        /// <summary>The signing service: stores the document, its preview and the request's fields.</summary>
        private JToken Sign(string body, out int status)
        {
            JObject request = Parse(body);
            string lang = (string)request["lang"];
            status = 400;
            if (request["document"] == null || request["preview_document"] == null)
                return new JObject { ["error"] = "Both document and preview_document are needed." };
            if (!new[] { "de", "en", "mt" }.Contains(lang))
                return new JObject { ["error"] = "Language '" + lang + "' is not supported (de, en, mt)." };
            string all = Path.Combine(DataFolder, "signatures");
            string folder = Path.Combine(all, ((Directory.Exists(all) ? Directory.GetDirectories(all).Length : 0) + 1).ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, Path.GetFileName((string)request["document_filename"])), Convert.FromBase64String((string)request["document"]));
            File.WriteAllBytes(Path.Combine(folder, Path.GetFileName((string)request["preview_filename"])), Convert.FromBase64String((string)request["preview_document"]));
            request.Remove("document");
            request.Remove("preview_document");
            File.WriteAllText(Path.Combine(folder, "request.json"), request.ToString());
            var signatories = ((JObject)request["fields"] ?? new JObject()).Properties().Where(p => (string)p.Value != "");
            status = 200;
            return new JObject
            {
                ["id"] = int.Parse(Path.GetFileName(folder)), ["document_filename"] = request["document_filename"],
                ["signatories"] = new JArray(signatories.Select(p => new JObject { ["field"] = p.Name, ["email"] = p.Value }))
            };
        }

        /// <summary>The update list: the running version and the next minor one.</summary>
        private JToken Versions()
        {
            var current = Version.Parse((string)Settings["addin_version"]);
            var next = new Version(current.Major, current.Minor + 1, 0);
            Func<Version, int, string, JObject> release = (v, api, notes) => new JObject
            {
                ["plugin_version"] = v.ToString(3), ["msi"] = "FendeFen-" + v.ToString(3) + ".msi", ["requires_api"] = api, ["notes"] = notes
            };
            return new JObject
            {
                ["versions"] = new JArray(release(current, 1, "The version the office runs."),
                    release(next, (int)Settings["api_version"], "Follows " + current.ToString(3) + "."))
            };
        }
    }
}
