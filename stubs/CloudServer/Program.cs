// Stand-in for the cloud member server (can't be had here): answers the refresh POST of
// HttpClientHelper ({ CId, PId, maxVersion, FPMode }) with the records of a JSON file that belong to
// the shop (ShopId = CId or ParentShopId = PId), have the posted FPMode and an FPVersion above maxVersion.
// The file is read at each request. Usage: mono CloudServer.exe http://127.0.0.1:27931/ members.json
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(args[0], args[1]);
            Console.WriteLine("Listening on " + args[0] + ", press Ctrl+C to stop");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string url, string file)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    Answer(listener.GetContext(), file);
                }
            });
            return listener;
        }

        private static void Answer(HttpListenerContext context, string file)
        {
            try
            {
                var ask = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                var records = JArray.Parse(File.ReadAllText(file)).Where(r =>
                    (Same(r["ShopId"], ask["CId"]) || Same(r["ParentShopId"], ask["PId"]))
                    && (int)r["FPMode"] == (int)ask["FPMode"] && (int)r["FPVersion"] > (int)ask["maxVersion"]);
                byte[] body = Encoding.UTF8.GetBytes(new JArray(records).ToString());
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                context.Response.StatusCode = 400;
            }
            finally
            {
                context.Response.Close();
            }
        }

        private static bool Same(JToken id, JToken askedId)
        {
            return string.Equals((string)id, (string)askedId, StringComparison.OrdinalIgnoreCase);
        }
    }
}
