/*
 * Wraps the hub's REST API under the configured url plus "/api/". Each network method builds a
 * path and goes through Call, which sends the request with the stored basic authorization header
 * and returns the response text; most then parse that text with Newtonsoft.Json. A refusal that
 * carries an HTTP status becomes an InvalidOperationException holding the hub's error text. Most
 * getters run inside Try, which logs and returns a fresh empty fallback. GetCustomerSalesPersons
 * logs and rethrows, CreateProject reports failure in its result, and GetOfflineSpecializations
 * reads an embedded resource instead of the network.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Aldalix.AutoConnect.Core.Entities;
using Aldalix.AutoConnect.Core.Entities.Hub;
using Aldalix.AutoConnect.Core.Log;
using Aldalix.AutoConnect.Core.Log.Enum;
using Aldalix.AutoConnect.Core.Services.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Aldalix.AutoConnect.Core.Services
{
    /// <summary>
    /// JSON over HTTP client of the translation hub, with basic authentication. Failures are
    /// logged; the getters then answer empty so that pages still render.
    /// </summary>
    public class AldalixHubService : IAldalixHubService
    {
        /// <summary>
        /// The base url with surrounding blanks and trailing slashes removed, or null; Call checks
        /// it before every request.
        /// </summary>
        private readonly string _url;
        /// <summary>
        /// Service name that CreateProject sends when the caller gives none.
        /// </summary>
        private readonly string _serviceName;
        /// <summary>
        /// The complete Authorization header value, computed once in the constructor and reused for
        /// every request.
        /// </summary>
        private readonly string _authorization;
        private readonly ILogFacade _log;

        public AldalixHubService(string url, string serviceName, string username, string password, ILogFacade log)
        {
            // Trimming the trailing '/' lets Call append "/api/" + path without doubling the
            // slash; a null url stays null and makes every Call throw.
            _url = url?.Trim().TrimEnd('/');
            _serviceName = serviceName;
            // Username and password are joined with ':', UTF-8 encoded and then Base64 encoded, as
            // HTTP basic authentication expects; a null value becomes empty text in the
            // interpolation.
            _authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}"));
            _log = log;
        }

        public bool IsConnected(string customerNr)
        {
            // Call either returns text or throws, so this is true whenever GET customers/{nr}
            // succeeds; an HTTP error or a bad url makes Try return false.
            return Try("IsConnected", false, () => Call("GET", "customers/" + Escape(customerNr)) != null);
        }

        public CustomerPersons GetCustomerContactPersons(string customerNr)
        {
            // On failure the caller gets a new CustomerPersons whose persons list is empty, not
            // null.
            return Try("GetCustomerContactPersons", new CustomerPersons(), () => Get<CustomerPersons>("customers/" + Escape(customerNr) + "/persons"));
        }

        public ContactPersons GetCustomerSalesPersons(string customerNr)
        {
            // Unlike the Try-based getters, a failure here is logged and then rethrown unchanged,
            // so callers have to handle it.
            try
            {
                return Get<ContactPersons>("customers/" + Escape(customerNr) + "/contacts");
            }
            catch (Exception e)
            {
                Log("GetCustomerSalesPersons", e);
                throw;
            }
        }

        public List<Specialization> GetSpecializations()
        {
            return Try("GetSpecializations", new List<Specialization>(), () => Get<List<Specialization>>("specializations"));
        }

        public List<Specialization> GetOfflineSpecializations()
        {
            return Try("GetOfflineSpecializations", new List<Specialization>(), () =>
            {
                var assembly = GetType().Assembly;
                // The resource is found by suffix because manifest resource names carry the
                // default namespace and the folder path; First throws when none matches, and Try
                // then returns an empty list.
                var name = assembly.GetManifestResourceNames().First(n => n.EndsWith("specializations.json"));
                using (var reader = new StreamReader(assembly.GetManifestResourceStream(name)))
                {
                    return JsonConvert.DeserializeObject<List<Specialization>>(reader.ReadToEnd());
                }
            });
        }

        public List<Service> GetServices()
        {
            return Try("GetServices", new List<Service>(), () => Get<List<Service>>("services"));
        }

        /// <summary>
        /// Builds one JSON body with every file inlined as text, POSTs it to "projects" and takes
        /// idNumber from the answer; any failure, a missing id included, comes back as a result
        /// with an empty ProjectId instead of as an exception.
        /// </summary>
        public CreateProjectResult CreateProject(Dictionary<string, XDocument> xliffData, Dictionary<string, string> htmlData,
            Dictionary<string, string> otherFiles, string sourceLanguage, List<string> targetLanguages, string name,
            PersonBase person, string reference, string orderNumber, string priceProfile, string service,
            string specialization, DateTime deliveryDate, string comment)
        {
            // File assembly sits inside the try too, so bad input is reported in the result;
            // XDocument.ToString leaves out the XML declaration, which is why the XLIFF text
            // prepends it.
            try
            {
                // XLIFF files are named "{key}.xlf"; other files keep their key, HTML gets ".html" when it has no extension.
                var files = (xliffData ?? new Dictionary<string, XDocument>())
                    .Select(x => new { name = x.Key + ".xlf", content = (x.Value.Declaration?.ToString() ?? "") + x.Value.ToString(SaveOptions.DisableFormatting) })
                    .Concat((htmlData ?? new Dictionary<string, string>()).Select(h => new { name = Path.HasExtension(h.Key) ? h.Key : h.Key + ".html", content = h.Value }))
                    .Concat((otherFiles ?? new Dictionary<string, string>()).Select(f => new { name = f.Key, content = f.Value }))
                    .ToList();
                // Json.NET serializes this anonymous object with these member names as JSON keys;
                // a null or empty service falls back to the configured name. Example: xliff key
                // "page-5" and html key "intro" are sent as files "page-5.xlf" and "intro.html".
                var body = new
                {
                    name, sourceLanguage, targetLanguages, person, reference, orderNumber, priceProfile,
                    service = string.IsNullOrEmpty(service) ? _serviceName : service,
                    specialization, deliveryDate, comment, files
                };
                // The answer must be a JSON object, since invalid JSON or an array makes Parse
                // throw; a missing idNumber casts to null.
                var id = (string)JObject.Parse(Call("POST", "projects", body))["idNumber"];
                // A null or empty id counts as failure, so a result never reports success without
                // an id.
                if (string.IsNullOrEmpty(id))
                {
                    throw new InvalidOperationException("The hub gave no project id.");
                }

                return new CreateProjectResult { ProjectId = id };
            }
            catch (Exception e)
            {
                Log("CreateProject", e);
                // An empty, not null, ProjectId marks the failure, and ErrorMessage carries the
                // exception text, for hub refusals the status and reason built in Call.
                return new CreateProjectResult { ProjectId = string.Empty, ErrorMessage = e.Message };
            }
        }

        public HubProjectResponse GetProject(string hubProjectId)
        {
            // A failed lookup returns a new response whose project has a null idNumber and a null
            // status.
            return Try("GetProject", new HubProjectResponse(), () => Get<HubProjectResponse>("projects/" + Escape(hubProjectId)));
        }

        public Dictionary<string, string> GetTranslatedFiles(string hubProjectId)
        {
            // Expects {"files": [{"name": ..., "content": ...}]}; a missing files array or two
            // entries with the same name throw, and Try then returns an empty dictionary rather
            // than a partial one.
            return Try("GetTranslatedFiles", new Dictionary<string, string>(), () =>
                JObject.Parse(Call("GET", "projects/" + Escape(hubProjectId) + "/files"))["files"]
                    .ToDictionary(f => (string)f["name"], f => (string)f["content"]));
        }

        private T Get<T>(string path) where T : class
        {
            // Json.NET gives null for an empty body or a literal null; that is turned into an
            // exception so that callers of Get never receive null.
            return JsonConvert.DeserializeObject<T>(Call("GET", path)) ?? throw new InvalidOperationException("The hub gave an empty answer.");
        }

        private string Call(string method, string path, object body = null)
        {
            // The url has to start with "http"; a missing or other value fails before any network
            // traffic and is handled like any other failure.
            if (_url == null || !_url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"No valid hub url is set ('{_url}').");
            }

            // Example: base url B and path "projects/42/files" request B +
            // "/api/projects/42/files".
            var request = (HttpWebRequest)WebRequest.Create(_url + "/api/" + path);
            request.Method = method;
            // Milliseconds, so a request gets 30 seconds.
            request.Timeout = 30000;
            request.Accept = "application/json";
            // Sent with every request instead of waiting for a 401 challenge.
            request.Headers[HttpRequestHeader.Authorization] = _authorization;
            // Only CreateProject passes a body; it is written and its stream closed before
            // GetResponse, as HttpWebRequest requires.
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                request.ContentType = "application/json; charset=utf-8";
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }

            // A non-success status arrives as a WebException; the filter below catches only those
            // that carry an HTTP response, so timeouts and connection failures propagate
            // unchanged.
            try
            {
                using (var response = request.GetResponse())
                {
                    return Read(response);
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                // The hub explains a refusal as {"error": "..."}.
                var text = Read(response);
                // Text that is not JSON keeps the raw body as the error; valid JSON without an
                // error field leaves it null.
                string error;
                try
                {
                    error = (string)JObject.Parse(text)["error"];
                }
                catch (JsonException)
                {
                    error = text;
                }

                // Status code, reason, method, path and the hub's reason go into one message, with
                // the WebException kept as the inner exception.
                throw new InvalidOperationException($"The hub answered {(int)response.StatusCode} ({response.StatusDescription}) to {method} {path}: {error}", e);
            }
        }

        /// <summary>
        /// Reads the whole body as UTF-8; disposing the reader also closes the response stream.
        /// </summary>
        private static string Read(WebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static string Escape(string value)
        {
            // Escapes the value as a single path segment, so "A/B" is sent as "A%2FB" and cannot
            // change the route; null becomes an empty segment.
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        /// <summary>
        /// Runs action and, on any exception, logs it under the operation name and returns
        /// fallback; each caller creates a new fallback per call, so what a caller receives is its
        /// own object.
        /// </summary>
        private T Try<T>(string what, T fallback, Func<T> action)
        {
            try
            {
                return action();
            }
            catch (Exception e)
            {
                Log(what, e);
                return fallback;
            }
        }

        private void Log(string what, Exception e)
        {
            // Without a log facade, the failure is dropped without a trace.
            _log?.AddLogentry(LogLevel.Error, $"Aldalix hub: {what} failed: {e.Message}", e);
        }
    }
}
