// Stand-in for the i21 server (an outside server), on 127.0.0.1 at the port given as the first argument.
// getdelimiterformat answers the device's format as it stands in the data file (second argument), one JSON object a line;
// sendscaleweight and sendgradereading answer 200 and print each reading: endpoint|device id|strDeviceData|company.
// A device not in the data file gets 404.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace I21Stub
{
    static class Program
    {
        static void Main(string[] args)
        {
            var formats = File.ReadAllLines(args[1]).Where(l => l.Trim() != "").ToDictionary(l => (string)JObject.Parse(l)["intScaleDeviceId"]);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            while (true)
            {
                var context = listener.GetContext();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    body = reader.ReadToEnd();
                }
                var request = JObject.Parse(body);
                string device = (string)request["intScaleDeviceId"];
                string endpoint = context.Request.Url.Segments.Last();
                string answer = "";
                if (!formats.ContainsKey(device))
                {
                    context.Response.StatusCode = 404;
                }
                else if (endpoint == "getdelimiterformat")
                {
                    answer = formats[device];
                    Console.WriteLine(endpoint + "|" + device);
                }
                else
                {
                    string credentials = context.Request.Headers["Authorization"].Substring("Basic ".Length);
                    string company = Encoding.UTF8.GetString(Convert.FromBase64String(credentials)).Split(':')[2];
                    Console.WriteLine(endpoint + "|" + device + "|" + (string)request["strDeviceData"] + "|" + company);
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
