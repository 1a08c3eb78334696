/*
 * Drives the fingerprint reader through Sensor and keeps the templates for 1:N identification in a
 * static map keyed by fingerprint id, filled by AddDatasToRam or DBAdd. DBIdentify and
 * Registration read fingers with WaitFinger, which polls until a template arrives or IsStop is set
 * from another thread, and score them against every stored template in Identify. The map, fp, fpc
 * and IsStop are static, so all instances share them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FingerprintReader;
using SolriRio.Common.Models;
using SolriRio.Update;

namespace SolriRio.Common
{
    /// <summary>
    /// 指纹仪操作：登记、1:1比对、1:N识别，识别用的指纹模板存在内存里
    /// </summary>
    public class FingerprintsHandle
    {
        /// <summary>
        /// 比对分数达到此值即为同一手指
        /// </summary>
        private const int Threshold = 80;

        public static Fingerprints fp = new Fingerprints();

        public static FPComparison fpc = new FPComparison();

        /// <summary>
        /// 停止等待手指
        /// </summary>
        public static bool IsStop = false;

        /// <summary>
        /// 内存中的指纹模板，键为指纹Id
        /// </summary>
        private static readonly ConcurrentDictionary<int, string> ram = new ConcurrentDictionary<int, string>();

        public int InitialSensor()
        {
            return Sensor.Init();
        }

        public int OpenDevice(int index)
        {
            return Sensor.Open(index);
        }

        public int CloseDevice()
        {
            return Sensor.Close();
        }

        /// <summary>
        /// 登记指纹：isNewBegin开始新的登记，times为本次按压次数，每次须为同一手指；已登记返回-2
        /// </summary>
        public int Registration(bool isNewBegin, int times)
        {
            // Only a new registration drops the previous template; otherwise a failed call leaves
            // the old one in place.
            if (isNewBegin)
            {
                fp.StrFPTemplate = null;
            }
            fp.PersonId = null;
            string first = null;
            // At least one press is read even when times is zero or negative.
            for (int i = 0; i < Math.Max(times, 1); i++)
            {
                string template = WaitFinger();
                if (template == null)
                {
                    return -1;
                }
                // A press that already matches a stored template ends the registration, so a
                // registered finger can't be registered again.
                if (Identify(template, fpc) == 0)
                {
                    return -2;
                }
                // Every later press is compared with the first one, not with the one before; with
                // times 2, a second press scoring 79 against the first gives -3.
                if (first != null && Sensor.Score(first, template) < Threshold)
                {
                    return -3;
                }
                first = first ?? template;
            }
            fp.StrFPTemplate = first;
            return 0;
        }

        public int DBMatch(string strTemp1, string strTemp2)
        {
            return Sensor.Score(strTemp1, strTemp2);
        }

        /// <summary>
        /// 读取手指做1:N识别，不匹配时最多再读errorTimes次；成功返回0
        /// </summary>
        public int DBIdentify(FPComparison comparison, int errorTimes)
        {
            // errorTimes counts retries, so 0 means one read and 1 means two.
            for (int i = 0; i <= errorTimes; i++)
            {
                string template = WaitFinger();
                if (template == null)
                {
                    return -1;
                }
                // The template is stored even when no match is found, so the caller sees the last
                // finger read.
                comparison.StrFPTemplate = template;
                if (Identify(template, comparison) == 0)
                {
                    return 0;
                }
            }
            return -3;
        }

        public void ClearRamData()
        {
            ram.Clear();
        }

        public int AddDatasToRam(List<FPComparison> datas)
        {
            foreach (var item in datas)
            {
                DBAdd((int)item.FPId, item.StrFPTemplate);
            }
            return 0;
        }

        public int DBAdd(int id, string template)
        {
            ram[id] = template;
            return 0;
        }

        public int DBDelOne(int id)
        {
            string template;
            return ram.TryRemove(id, out template) ? 0 : -1;
        }

        /// <summary>
        /// 在内存模板中找分数最高且达到阈值的指纹
        /// </summary>
        private int Identify(string template, FPComparison comparison)
        {
            // Each stored template is scored, and a null one is scored against an empty string.
            // With an empty map FirstOrDefault gives null, the result is -1 and nothing is written
            // to comparison.
            var best = ram.Select(c => new { c.Key, Score = Sensor.Score(template, c.Value ?? "") })
                .OrderByDescending(c => c.Score).FirstOrDefault();
            if (best == null || best.Score < Threshold)
            {
                return -1;
            }
            comparison.FPId = best.Key;
            comparison.Score = best.Score;
            return 0;
        }

        /// <summary>
        /// 等待手指放上指纹仪，直到读到指纹或StopGet
        /// </summary>
        private string WaitFinger()
        {
            // The flag is reset on entry, so IsStop set before the call has no effect; it has to
            // be set while the loop runs.
            IsStop = false;
            while (!IsStop)
            {
                string template = Sensor.Read();
                if (!string.IsNullOrEmpty(template))
                {
                    return template;
                }
                Thread.Sleep(100);
            }
            CommonHelper.AppLogger.InfoFormat("停止等待指纹");
            return null;
        }
    }
}
