// A small stand-in for the tracker's synchronization server, for local runs and tests.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace ServerStandIn
{
    public static class ServerStandIn
    {
        private static readonly object DataFileLock = new object();

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: ServerStandIn <dataFile> <prefix like http://127.0.0.1:5123/>");
                Environment.Exit(2);
            }
            var listener = Start(args[0], args[1]);
            Console.WriteLine("Listening on " + args[1] + "; end standard input to stop.");
            Console.In.ReadToEnd();
            listener.Stop();
        }

        public static HttpListener Start(string dataFile, string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(() => ServeAsync(listener, dataFile));
            return listener;
        }

        private static async Task ServeAsync(HttpListener listener, string dataFile)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }
                try
                {
                    lock (DataFileLock)
                    {
                        Handle(context, dataFile);
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private static void Handle(HttpListenerContext context, string dataFile)
        {
            var request = context.Request;
            var route = request.HttpMethod + " " + request.Url.AbsolutePath.TrimEnd('/');
            var query = request.QueryString;
            // Read on every request so edits to the file show at once.
            var data = JObject.Parse(File.ReadAllText(dataFile));

            if (route == "GET /api/timelines")
            {
                var timelines = data["Timelines"]
                    .Where(t => Matches(t["TimelineKey"], query["timelineKey"])
                        && Matches(t["EnvironmentId"], query["environmentId"])
                        && Matches(t.SelectToken("Schema.Name"), query["schemaName"]))
                    .Select(t => (JObject)t.DeepClone())
                    .ToArray();
                if (!string.Equals(query["includeLastChangeId"], "true", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var timeline in timelines)
                    {
                        timeline.Remove("LastChangeId");
                    }
                }
                Answer(context, 200, new JObject { ["Timelines"] = new JArray(timelines) });
            }
            else if (route == "GET /api/screenshots")
            {
                Answer(context, 200, new JObject { ["Environments"] = data["ScreenshotEnvironments"] });
            }
            else if (route == "POST /api/environments")
            {
                var post = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd());
                var replaced = data["Environments"]
                    .FirstOrDefault(e => Matches(e["EnvironmentId"], (string)post["ReplaceEnvironmentId"]));
                if (replaced == null)
                {
                    Answer(context, 404, null);
                }
                else if ((string)replaced["ReplacedBy"] != null)
                {
                    Answer(context, 409, null);
                }
                else
                {
                    var environmentId = Guid.NewGuid().ToString();
                    replaced["ReplacedBy"] = environmentId;
                    ((JArray)data["Environments"]).Add(new JObject { ["EnvironmentId"] = environmentId, ["ReplacedBy"] = null });
                    File.WriteAllText(dataFile, data.ToString(Formatting.Indented));
                    Answer(context, 201, new JObject { ["EnvironmentId"] = environmentId });
                }
            }
            else
            {
                Answer(context, 404, null);
            }
        }

        // An argument left out of the query matches everything.
        private static bool Matches(JToken value, string wanted)
        {
            return wanted == null || (string)value == wanted;
        }

        private static void Answer(HttpListenerContext context, int statusCode, JObject body)
        {
            context.Response.StatusCode = statusCode;
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
