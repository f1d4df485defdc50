// Stand-in for the maker's libraries: the web-service client (RESTAPI, ArkApi) and JSON helper (DrabeRia.Libs), talking to Home.ServerUrl.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DrabeRia.Libs
{
    public enum HttpVerb
    {
        Get = 0,
        POST = 1
    }

    /// <summary>One support-service URL called with one verb.</summary>
    public class RESTAPI
    {
        internal static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private readonly string url;
        private readonly HttpVerb verb;

        public RESTAPI(string url, HttpVerb verb = HttpVerb.Get)
        {
            this.url = url;
            this.verb = verb;
        }

        public static string RequestServiceTicketUrl { get { return Home.ServerUrl + "tickets"; } }
        public static string PostClientStreamUrl { get { return Home.ServerUrl + "telemetry/client"; } }
        public static string PostUserActionStreamUrl { get { return Home.ServerUrl + "telemetry/useraction"; } }
        public static string PostUserApplogStreamUrl { get { return Home.ServerUrl + "telemetry/applog"; } }
        public static string KeystoneUnredeemUrl { get { return Home.ServerUrl + "keystone/unredeem"; } }

        /// <summary>Sends a ticket; on success keeps the new id in ConfigData.TicketId. False on any failure.</summary>
        public async Task<bool> PostTicketRequestAsync(string json)
        {
            try
            {
                string body = await SendAsync(url, json).ConfigureAwait(false);
                string id = (string)JObject.Parse(body)["ticket_id"];
                if (string.IsNullOrEmpty(id))
                    return false;
                ConfigData.TicketId = id;
                return true;
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("Ticket request failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>False when the server can't be reached or refuses.</summary>
        public async Task<bool> PostTelemetryAsync(string json)
        {
            try
            {
                await SendAsync(url, json).ConfigureAwait(false);
                return true;
            }
            catch (ClientApplicationException ex)
            {
                FileLogger.Instance.LogError(ex.Message);
                return false;
            }
        }

        /// <summary>The server's answer (JSON text); throws ClientApplicationException on failure.</summary>
        public Task<string> QueryTicketByIDAndEmail(string ticketId, string email)
        {
            string query = "?ticket_id=" + Uri.EscapeDataString(ticketId ?? "") + "&email=" + Uri.EscapeDataString(email ?? "");
            return SendAsync(url + query, null);
        }

        /// <summary>Throws ClientApplicationException on failure.</summary>
        public Task UnredeemInstallationToken(string token)
        {
            return SendAsync(url, new JObject { ["token"] = token }.ToString(Formatting.None));
        }

        /// <summary>Returns the body of a success answer; anything else becomes a ClientApplicationException.</summary>
        internal async Task<string> SendAsync(string requestUrl, string json)
        {
            string failure;
            try
            {
                using (var request = new HttpRequestMessage(verb == HttpVerb.POST ? HttpMethod.Post : HttpMethod.Get, requestUrl))
                {
                    if (verb == HttpVerb.POST)
                        request.Content = new StringContent(json ?? "", Encoding.UTF8, "application/json");
                    using (HttpResponseMessage response = await Client.SendAsync(request).ConfigureAwait(false))
                    {
                        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (response.IsSuccessStatusCode)
                            return body;
                        failure = string.Format("{0} {1} answered {2} {3}", request.Method, requestUrl, (int)response.StatusCode, response.ReasonPhrase);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ClientApplicationException(string.Format("Cannot reach {0}: {1}", requestUrl, ex.Message), ex);
            }
            throw new ClientApplicationException(failure);
        }
    }

    /// <summary>Newtonsoft serialisation with fixed settings; bad JSON becomes a ClientApplicationException.</summary>
    public class JsonUtility
    {
        private readonly JsonSerializerSettings settings;

        public JsonUtility() : this(null) { }

        public JsonUtility(JsonSerializerSettings settings)
        {
            this.settings = settings ?? new JsonSerializerSettings();
        }

        public string Serialize(object value, Formatting formatting)
        {
            return JsonConvert.SerializeObject(value, formatting, settings);
        }

        public T Deserialize<T>(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json, settings);
            }
            catch (JsonException ex)
            {
                throw new ClientApplicationException("Invalid JSON: " + ex.Message, ex);
            }
        }
    }

    /// <summary>The latest product versions published by the support services.</summary>
    public class ArkApi
    {
        public enum MB3VersionType
        {
            MB3INSTALLER,
            MB3CONTROLLER,
            MB3DATABASE
        }

        /// <summary>Throws ClientApplicationException when the server can't be reached or answers badly.</summary>
        public async Task<List<KeyValuePair<MB3VersionType, string>>> GetLatestVersions()
        {
            string url = Home.ServerUrl + "versions";
            string body = await new RESTAPI(url).SendAsync(url, null).ConfigureAwait(false);
            JObject versions;
            try
            {
                versions = JObject.Parse(body);
            }
            catch (JsonException ex)
            {
                throw new ClientApplicationException("Invalid versions answer: " + ex.Message, ex);
            }
            var result = new List<KeyValuePair<MB3VersionType, string>>();
            Add(result, MB3VersionType.MB3INSTALLER, versions["installer"]);
            Add(result, MB3VersionType.MB3CONTROLLER, versions["controller"]);
            Add(result, MB3VersionType.MB3DATABASE, versions["database"]);
            return result;
        }

        private static void Add(List<KeyValuePair<MB3VersionType, string>> list, MB3VersionType type, JToken value)
        {
            if (value != null && value.Type == JTokenType.String)
                list.Add(new KeyValuePair<MB3VersionType, string>(type, (string)value));
        }
    }
}
