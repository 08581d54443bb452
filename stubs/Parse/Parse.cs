// Stand-in for the Parse .NET SDK, which NuGet does not serve: only the members ParseModule and its
// start call. Cloud functions are POSTed as JSON to <server URL>functions/<name>.
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Parse
{
    public static class ParseClient
    {
        public class Configuration
        {
            public string ApplicationId;
            public string Server;
        }

        public static Configuration CurrentConfiguration { get; private set; }

        public static void Initialize(Configuration configuration)
        {
            CurrentConfiguration = configuration;
        }
    }

    public static class ParseCloud
    {
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// Gives the reply's "result" as T; a failed call gives a faulted task.
        /// </summary>
        public static async Task<T> CallFunctionAsync<T>(string name, IDictionary<string, object> parameters)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, ParseClient.CurrentConfiguration.Server + "functions/" + name);
            request.Headers.Add("X-Parse-Application-Id", ParseClient.CurrentConfiguration.ApplicationId);
            request.Content = new StringContent(JsonConvert.SerializeObject(parameters), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await Client.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return JObject.Parse(await response.Content.ReadAsStringAsync())["result"].ToObject<T>();
        }
    }
}
