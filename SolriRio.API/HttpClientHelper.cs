/*
 * Pulls remote records into the local Member store over HTTP and reads a cached list of local
 * entries. RefreshData and RefreshEmployee both call RefreshUrl first, which reconciles the
 * request's RefreshUrl with the stored "RefreshUrl" WordBook entry. They then lower-case PId and
 * CId and POST a JSON body to that URL. PostRequest takes RefreshData's result and updates or
 * inserts one Member row per returned item. GetCacheList reads a List<LocalhostCache> from the
 * process-wide MemoryCache and filters it by mode. The services, cache and single HttpClient are
 * static and shared by every call.
 */
using SolriRio.API.Models;
using SolriRio.Common;
using SolriRio.Data;
using SolriRio.Data.BLL;
using SolriRio.Data.IBLL;
using SolriRio.Update;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Caching;

namespace SolriRio.API
{
    public sealed class HttpClientHelper
    {
        /// <summary>
        /// Key that GetCacheList uses to read a List&lt;LocalhostCache&gt; from the default
        /// MemoryCache.
        /// </summary>
        public const string CacheKey = "LocalhostFingerPrint";

        private static readonly ObjectCache cache = MemoryCache.Default;

        private static readonly IMemberService Members = new MemberService();

        private static readonly ISystemConfigurationService SystemService = new SystemConfigurationService();

        private static readonly IWordBookService WordBooks = new WordBookService();

        /// <summary>
        /// One HttpClient instance is reused for every POST made by this class.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// 获取服务器需要更新的数据
        /// </summary>
        /// <param name="model">请求参数</param>
        public static IEnumerable<MemberModel> RefreshData(RequestModel model)
        {
            try
            {
                // Runs first so that an empty model.RefreshUrl is filled from the stored entry; if
                // neither exists, the URL stays empty, the POST throws and the catch returns an
                // empty list.
                RefreshUrl(model);
                // Null or empty ids become "", and the rest are lower-cased so they compare equal
                // to ShopId and ParentId, which PostRequest also writes in lower case.
                model.PId = string.IsNullOrEmpty(model.PId) ? "" : model.PId.ToLower();
                model.CId = string.IsNullOrEmpty(model.CId) ? "" : model.CId.ToLower();
                // The (int?) cast makes Max yield null on an empty set instead of throwing, so 0
                // is sent; for matching rows with versions 3 and 7, maxVersion is 7.
                var maxVersion = Members.LoadEntity(c => (c.ParentId == model.PId || c.ShopId == model.CId) && c.FPMode == FPMode.Member).Max(c => (int?)c.Version) ?? 0;
                var postData = new
                {
                    model.CId,
                    model.PId,
                    maxVersion,
                    FPMode = FPMode.Member
                };
                // Result blocks until the response arrives; any failure surfaces as an exception
                // handled by the catch below.
                var response = Client.PostAsJsonAsync(model.RefreshUrl, postData).Result;
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    return response.Content.ReadAsAsync<IEnumerable<MemberModel>>().Result;
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so callers get an empty list rather than null or an
                // exception.
                CommonHelper.AppLogger.InfoFormat(ex.ToString());
            }
            return new List<MemberModel>();
        }

        /// <summary>
        /// Same flow as RefreshData but for Employee mode, matching shop and parent together and
        /// always sending maxVersion 0.
        /// </summary>
        public static IEnumerable<MemberModel> RefreshEmployee(RequestModel model)
        {
            try
            {
                RefreshUrl(model);
                model.PId = string.IsNullOrEmpty(model.PId) ? "" : model.PId.ToLower();
                model.CId = string.IsNullOrEmpty(model.CId) ? "" : model.CId.ToLower();
                var employee = Members.LoadEntity(c => c.ShopId == model.CId && c.ParentId == model.PId && c.FPMode == FPMode.Employee);
                // If any local Employee row already exists for this shop and parent, no request is
                // made, so employees are fetched only while none are stored.
                if (employee.Any())
                {
                    return new List<MemberModel>();
                }
                var postData = new
                {
                    model.CId,
                    model.PId,
                    maxVersion = 0,
                    FPMode = FPMode.Employee
                };
                var response = Client.PostAsJsonAsync(model.RefreshUrl, postData).Result;
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    return response.Content.ReadAsAsync<IEnumerable<MemberModel>>().Result;
                }
            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat(ex.ToString());
            }
            return new List<MemberModel>();
        }

        /// <summary>
        /// 更新URL路径
        /// </summary>
        private static void RefreshUrl(RequestModel model)
        {
            try
            {
                // Takes the first WordBook entry keyed "RefreshUrl", or null if there is none.
                var item = (from c in WordBooks.LoadEntity(c => c.FPKey == "RefreshUrl")
                            select c).FirstOrDefault();
                // A non-empty request URL always wins and is saved; an empty one is filled from
                // storage. For example, a request with "b" against a stored "a" rewrites the
                // stored value to "b".
                if (string.IsNullOrEmpty(model.RefreshUrl))
                {
                    if (item == null)
                    {
                        return;
                    }
                    model.RefreshUrl = item.FPValue;
                }
                else if (item != null)
                {
                    if (item.FPValue != model.RefreshUrl)
                    {
                        item.FPValue = model.RefreshUrl;
                        WordBooks.UpdateEntity(item);
                    }
                }
                else if (item == null)
                {
                    item = new WordBook
                    {
                        FPKey = "RefreshUrl",
                        FPValue = model.RefreshUrl
                    };
                    WordBooks.AddEntity(item);
                }
            }
            catch (Exception ex)
            {
                // On failure model.RefreshUrl keeps whatever value it had when the exception was
                // thrown.
                CommonHelper.AppLogger.InfoFormat(ex.ToString());
            }
        }

        /// <summary>
        /// Applies the items returned by RefreshData to the local store and swallows and logs any
        /// error.
        /// </summary>
        public static void PostRequest(RequestModel model)
        {
            try
            {
                var sync = RefreshData(model);
                if (sync != null && sync.Any())
                {
                    foreach (var item in sync)
                    {
                        // Rows are keyed by lower-cased MemberId and FPId in Member mode; a null
                        // id on an item throws here, which stops the loop, but rows already
                        // written stay saved.
                        var dbModel = Members.LoadEntity(c => c.MemberId == item.MemberId.ToLower() && c.FPId == item.FPId.ToLower() && c.FPMode == FPMode.Member).FirstOrDefault();
                        if (dbModel != null)
                        {
                            // Only the data fields change; MemberId, FPId and FPMode stay as they
                            // are because they form the lookup key.
                            dbModel.Fingerprint = item.FPStr;
                            dbModel.ShopId = item.ShopId.ToLower();
                            dbModel.ParentId = item.ParentShopId.ToLower();
                            dbModel.Version = item.FPVersion;
                            dbModel.CommonStatus = item.CommonStatus;
                            Members.UpdateEntity(dbModel);
                        }
                        else
                        {
                            // No row matches, so a new one is added with every id lower-cased to
                            // match later lookups.
                            Members.AddEntity(new Data.Member
                            {
                                ShopId = item.ShopId.ToLower(),
                                ParentId = item.ParentShopId.ToLower(),
                                MemberId = item.MemberId.ToLower(),
                                Fingerprint = item.FPStr,
                                Version = item.FPVersion,
                                FPId = item.FPId.ToLower(),
                                FPMode = FPMode.Member,
                                CommonStatus = item.CommonStatus
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat(ex.ToString());
            }
        }

        public static List<LocalhostCache> GetCacheList(bool isMember = true)
        {
            var cacheList = new List<LocalhostCache>();
            // If the key is missing, the fresh empty list is returned.
            if (cache.Contains(CacheKey))
            {
                cacheList = cache.Get(CacheKey) as List<LocalhostCache>;
            }
            if (cacheList.Any())
            {
                // isMember true keeps Member entries and false keeps Employee entries; entries in
                // any other mode are dropped.
                if (isMember)
                {
                    // ToList builds a new list, so callers editing the result do not change the
                    // cached list; an empty cached list, however, is returned as the same
                    // instance.
                    cacheList = cacheList.Where(c => c.FPMode == FPMode.Member).ToList();
                }
                else
                {
                    cacheList = cacheList.Where(c => c.FPMode == FPMode.Employee).ToList();
                }
            }
            return cacheList;
        }
    }
}
