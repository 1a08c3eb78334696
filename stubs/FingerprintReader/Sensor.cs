// Stand-in for the fingerprint reader and its matching library (a device these machines lack).
// A finger is placed by writing its template string into finger.txt beside the exe; reading it
// lifts the finger (the file is removed). Two templates are scored by their content, 0 to 100.
using System;
using System.IO;

namespace FingerprintReader
{
    public static class Sensor
    {
        public static readonly string FingerFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "finger.txt");

        public static int Init()
        {
            return 0;
        }

        public static int Open(int index)
        {
            return 0;
        }

        public static int Close()
        {
            return 0;
        }

        /// <summary>
        /// The template of the finger on the reader, or null when there is none.
        /// </summary>
        public static string Read()
        {
            try
            {
                string template = File.ReadAllText(FingerFile).Trim();
                File.Delete(FingerFile);
                return template;
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// The share of equal characters at equal places, 0 to 100.
        /// </summary>
        public static int Score(string template1, string template2)
        {
            int same = 0;
            for (int i = 0; i < Math.Min(template1.Length, template2.Length); i++)
            {
                if (template1[i] == template2[i])
                {
                    same++;
                }
            }
            return same * 100 / Math.Max(1, Math.Max(template1.Length, template2.Length));
        }
    }
}
