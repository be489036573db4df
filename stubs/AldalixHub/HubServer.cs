// Stand-in replacing the translation hub (not the real server): keeps in memory what it is sent and
// plays the translators when a project is closed (every text gets "[lang] " in front).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AldalixHub
{
    public class HubServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly JObject _data;
        private readonly Dictionary<string, Project> _projects = new Dictionary<string, Project>();
        private int _nextId = 1001;

        public HubServer(int port, string dataFile)
        {
            dataFile = dataFile ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hubdata.json");
            _data = JObject.Parse(File.ReadAllText(dataFile));
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
        }

        public string BaseUrl { get; }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (true)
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

                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    // A client gone or answered by the listener itself (411 for a POST without length).
                    Console.WriteLine("Request dropped: " + e.Message);
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            int status;
            object answer;
            try
            {
                var account = (string)_data["username"] + ":" + (string)_data["password"];
                if (request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(account)))
                {
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"hub\"");
                    (status, answer) = (401, Error("Wrong user name or password."));
                }
                else
                {
                    var body = request.HasEntityBody ? new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd() : null;
                    (status, answer) = Route(request.HttpMethod, request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray(), body);
                }
            }
            catch (Exception e)
            {
                (status, answer) = (400, Error(e.Message));
            }

            Console.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath} -> {status}");
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, object) Route(string method, string[] s, string body)
        {
            // "GET api/projects/*/files": the third segment is the customer number or project id.
            var key = method + " " + (s.Length > 2 ? $"{s[0]}/{s[1]}/*" + (s.Length > 3 ? "/" + s[3] : "") : string.Join("/", s));
            var arg = s.Length > 2 ? s[2] : null;
            var customer = arg == (string)_data["customerNr"];
            _projects.TryGetValue(arg ?? "", out var project);
            if (s.Length > 4 || (key.Contains("customers/*") && !customer) || (key.Contains("projects/*") && project == null))
            {
                return (404, Error($"Not found: {string.Join("/", s)}"));
            }

            switch (key)
            {
                case "GET api/customers/*": return (200, new { customerNr = arg, name = _data["customerName"] });
                case "GET api/customers/*/persons": return (200, new { persons = _data["persons"] });
                case "GET api/customers/*/contacts": return (200, _data["contacts"]);
                case "GET api/specializations": return (200, _data["specializations"]);
                case "GET api/services": return (200, _data["services"]);
                case "POST api/projects": return Create(JObject.Parse(body ?? "{}"));
                case "GET api/projects/*": return (200, Describe(project));
                case "GET api/projects/*/files":
                    return project.Status == "closed"
                        ? (200, new { files = project.Translated.Select(f => new { name = f.Key, content = f.Value }) })
                        : (404, Error($"Project {arg} is {project.Status}; its translations come when it is closed."));
                case "POST api/projects/*/close":
                    project.Status = "closed";
                    project.Translated = project.Files.ToDictionary(f => f.Key, f => Translate(project, f.Key, f.Value));
                    return (200, Describe(project));
                default: return (404, Error($"No such call: {key}"));
            }
        }

        private (int, object) Create(JObject sent)
        {
            var service = (string)sent["service"];
            var specialization = (string)sent["specialization"];
            var targets = sent["targetLanguages"]?.Values<string>().Where(t => !string.IsNullOrEmpty(t)).ToList() ?? new List<string>();
            var files = (sent["files"] as JArray ?? new JArray()).ToDictionary(f => (string)f["name"], f => (string)f["content"]);
            string error = files.Count == 0 ? "The project has no files."
                : string.IsNullOrEmpty((string)sent["sourceLanguage"]) ? "The project has no source language."
                : targets.Count == 0 ? "The project has no target language."
                : !string.IsNullOrEmpty(service) && !_data["services"].Any(x => (string)x["id"] == service || (string)x["name"] == service) ? $"Unknown service '{service}'."
                : !string.IsNullOrEmpty(specialization) && !_data["specializations"].Any(x => (string)x["name"] == specialization) ? $"Unknown specialization '{specialization}'."
                : null;
            if (error != null)
            {
                return (400, Error(error));
            }

            sent.Remove("files");
            var project = new Project { Id = "P-" + _nextId++, Status = "open", Sent = sent, Targets = targets, Files = files };
            _projects[project.Id] = project;
            return (201, new { idNumber = project.Id, status = project.Status });
        }

        private static object Describe(Project project)
        {
            var description = (JObject)project.Sent.DeepClone();
            description["idNumber"] = project.Id;
            description["status"] = project.Status;
            description["files"] = new JArray(project.Files.Keys);
            return new { project = description };
        }

        private static string Translate(Project project, string name, string text)
        {
            var extension = Path.GetExtension(name).ToLowerInvariant();
            if (extension != ".xlf" && extension != ".html")
            {
                return text;
            }

            var doc = XDocument.Parse(text, LoadOptions.PreserveWhitespace);
            if (extension == ".xlf")
            {
                var file = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "file");
                var mark = Mark(project, (string)file?.Attribute("target-language"));
                foreach (var source in doc.Descendants().Where(e => e.Name.LocalName == "source" && e.Parent.Name.LocalName == "trans-unit").ToList())
                {
                    source.Parent.Elements(source.Name.Namespace + "target").Remove();
                    source.AddAfterSelf(new XElement(source.Name.Namespace + "target", source.Attribute(XNamespace.Xml + "space"), new XText(mark), source.Nodes()));
                }
            }
            else
            {
                var meta = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "meta" && (string)e.Attribute("name") == "target-language");
                var mark = Mark(project, (string)meta?.Attribute("content"));
                var body = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "body") ?? doc.Root;
                foreach (var node in body.DescendantNodes().OfType<XText>().Where(t => !string.IsNullOrWhiteSpace(t.Value)).ToList())
                {
                    node.Value = Regex.Replace(node.Value, @"^\s*", m => m.Value + mark);
                }
            }

            return (doc.Declaration?.ToString() ?? "") + doc.ToString(SaveOptions.DisableFormatting);
        }

        private static string Mark(Project project, string fileLanguage)
        {
            // The target language as sent that the file names, else the first.
            var language = project.Targets.FirstOrDefault(t => string.Equals(t, fileLanguage, StringComparison.OrdinalIgnoreCase)) ?? project.Targets[0];
            return $"[{language}] ";
        }

        private static object Error(string message)
        {
            return new { error = message };
        }

        private class Project
        {
            public string Id { get; set; }
            public string Status { get; set; }
            public JObject Sent { get; set; }
            public List<string> Targets { get; set; }
            public Dictionary<string, string> Files { get; set; }
            public Dictionary<string, string> Translated { get; set; }
        }
    }
}
