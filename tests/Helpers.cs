using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using FingerprintReader;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolriRio.Tests
{
    public static class Helpers
    {
        public const string Api = "http://127.0.0.1:27928/api/Fingerprint/";

        private static readonly HttpClient Client = new HttpClient();

        public static JToken Get(string action)
        {
            return JToken.Parse(Client.GetStringAsync(Api + action).Result);
        }

        public static string Post(string action, object body)
        {
            // The body is returned whatever the status code.
            return Client.PostAsJsonAsync(Api + action, body).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Places the fingers on the reader stand-in one after the other, each once the last is lifted.
        /// </summary>
        public static void Place(params string[] templates)
        {
            // Runs in the background and returns at once, so a caller places fingers before
            // calling the code that reads them.
            Task.Run(() =>
            {
                foreach (string template in templates)
                {
                    // Writing under a temporary name and then moving the file means the reader
                    // never sees a half-written file.
                    File.WriteAllText(Sensor.FingerFile + ".tmp", template);
                    File.Move(Sensor.FingerFile + ".tmp", Sensor.FingerFile);
                    Until(() => !File.Exists(Sensor.FingerFile));
                }
            });
        }

        /// <summary>
        /// The active fingerprints of a person, as QueryFingerPrint lists them.
        /// </summary>
        public static string[] Fingerprints(string personId, int fpModel = 0)
        {
            return Get("QueryFingerPrint?fpModel=" + fpModel).Where(m => (string)m["MemberId"] == personId).Select(m => (string)m["Fingerprint"]).ToArray();
        }

        public static string NewId()
        {
            return Guid.NewGuid().ToString();
        }

        public static string NewTemplate()
        {
            return Guid.NewGuid().ToString("N");
        }

        public static void Until(Func<bool> done, int seconds = 20)
        {
            // Polls every 100 ms and fails the test with "timed out" once the given seconds pass
            // without done returning true.
            for (var end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(100))
            {
                Assert.True(DateTime.Now < end, "timed out");
            }
        }
    }
}
