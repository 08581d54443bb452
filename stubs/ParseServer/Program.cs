// Stand-in for the game's Parse server (not rebuilt): ParseServer <port> <data folder>, on 127.0.0.1.
// <Class>.json in the data folder holds a class's records, read again on each request. Cloud
// functions answer at /functions/<name>; the bundle files of the folder are served at /files/<name>.
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

string folder = args[1];
string root = "http://127.0.0.1:" + args[0] + "/";
HttpListener listener = new HttpListener();
listener.Prefixes.Add(root);
listener.Start();
Console.WriteLine("ParseServer listening on " + root);

while (true)
{
    HttpListenerContext context = listener.GetContext();
    string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
    byte[] reply;
    try
    {
        if (path[0] == "files")
        {
            reply = File.ReadAllBytes(Path.Combine(folder, path[1]));
        }
        else
        {
            JObject parameters = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
            JArray records = JArray.Parse(File.ReadAllText(Path.Combine(folder, parameters["Class"] + ".json")));
            IEnumerable<JToken> found = path[1] switch
            {
                "CheckAssetLibrary" => records.Where(record => (DateTime)record["updatedAt"] > (DateTime)parameters["DateTime"]),
                "fetchObjects" => records.Where(record => parameters["Values"].Any(value => (string)value == (string)record[(string)parameters["Field"]])),
                _ => throw new ArgumentException("No cloud function " + path[1])
            };
            JArray result = new JArray(found);
            foreach (JToken record in result)
                record["androidBundle"] = root + "files/" + record["androidBundle"];
            reply = Encoding.UTF8.GetBytes(new JObject { ["result"] = result }.ToString());
        }
    }
    catch (Exception e)
    {
        context.Response.StatusCode = path[0] == "files" ? 404 : 400;
        reply = Encoding.UTF8.GetBytes(new JObject { ["code"] = 141, ["error"] = e.Message }.ToString());
    }
    context.Response.OutputStream.Write(reply);
    context.Response.Close();
}
