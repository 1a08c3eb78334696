/*
 * Web API endpoints under api/Fingerprint keep a local store of member and employee fingerprint
 * records in step with remote data, and drive a fingerprint reader through one static
 * FingerprintsHandle. Writes usually save the record through Members first, then update the
 * handle's in-memory template set, keyed by the record's database Id. OpenDevice must succeed
 * before InitDataRam loads active templates for a shop into memory. Verify and GetFingerprint then
 * identify against that set, and GetPersonId maps the matched Id back to MemberId and FPId. Most
 * endpoints catch and log exceptions and still answer 200 OK, often with -1 as the failure value.
 */
using SolriRio.API.Models;
using SolriRio.Common;
using SolriRio.Common.Models;
using SolriRio.Data;
using SolriRio.Data.BLL;
using SolriRio.Data.IBLL;
using SolriRio.Update;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;

namespace SolriRio.API
{
    [RoutePrefix("api/Fingerprint")]
    public class FingerprintsController : ApiController
    {
        /// <summary>
        /// Static, so every request and controller instance shares these services; nothing here
        /// serialises concurrent use.
        /// </summary>
        static IMemberService Members = new MemberService();

        static ISystemConfigurationService SystemService = new SystemConfigurationService();

        /// <summary>
        /// Holds the reader and in-memory template state; every device and matching endpoint goes
        /// through this one instance.
        /// </summary>
        static FingerprintsHandle fph = new FingerprintsHandle();

        /// <summary>
        /// Read once when the controller type initialises; GetFingerprint returns this shared
        /// object to every caller.
        /// </summary>
        static Fingerprints fp = FingerprintsHandle.fp;

        /// <summary>
        /// Shared comparison object that GetFingerprint resolves to a person when registration
        /// returns -2.
        /// </summary>
        static FPComparison fpc = FingerprintsHandle.fpc;

        /// <summary>
        /// 刷新会员指纹
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("RefreshMember")]
        public IHttpActionResult RefreshMember([FromBody]RequestModel model)
        {
            // Both ids must parse as non-empty GUIDs; a null PId or CId also fails TryParse. A
            // failure still answers 200 OK, with a message string as the body. The parsed pId and
            // cId are used only for this check.
            if (model == null || model.PId == "" || model.CId == ""
                || !Guid.TryParse(model.PId, out Guid pId) || pId == Guid.Empty || !Guid.TryParse(model.CId, out Guid cId) || cId == Guid.Empty)
                return Ok("店铺Id不能为空");
            try
            {
                // The outgoing request carries FPMode.Member; nothing is saved locally in this
                // endpoint.
                model.FPMode = FPMode.Member;
                // If the post throws, the error is only logged and the caller still gets a plain
                // Ok.
                HttpClientHelper.PostRequest(model);
                CommonHelper.AppLogger.InfoFormat("更新会员指纹");
            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat("RefreshMember:" + ex.ToString());
            }
            return this.Ok();
        }

        /// <summary>
        /// 刷新员工
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("RefreshEmployee")]
        public IHttpActionResult RefreshEmployee(RequestModel model)
        {
            // No null check on model: a null model throws at the next line, is caught, and the
            // endpoint answers -1. Success answers 1, even when the helper returns no employees.
            try
            {
                model.FPMode = FPMode.Employee;
                IEnumerable<MemberModel> employee = HttpClientHelper.RefreshEmployee(model);
                if (employee != null && employee.Any())
                {
                    List<Member> memberList = new List<Member>();
                    foreach (var item in employee)
                    {
                        // MemberId is lowercased, but ShopId and ParentId are stored as received,
                        // while InitDataRam compares against lowercased shop ids.
                        memberList.Add(new Member()
                        {
                            ShopId = model.CId,
                            ParentId = model.PId,
                            MemberId = item.MemberId.ToLower(),
                            FPMode = FPMode.Employee,
                            Fingerprint = item.FPStr,
                            Version = item.FPVersion,
                            CommonStatus = CommonStatus.Active,
                            FPId = item.FPId,
                        });
                    }

                    if (memberList.Any())
                    {
                        // Rows are inserted as new entities with no lookup of existing rows. The
                        // in-memory template set is not touched here; these employees are loaded
                        // on the next OpenDevice.
                        Members.AddEntities(memberList.ToArray());
                    }

                    // Ensures a SystemConfiguration row exists for this shop and parent pair; when
                    // one is missing, a new row is created with only those two ids.
                    SystemConfiguration s = SystemService.LoadEntity(c => c.ShopId == model.CId && c.ParentId == model.PId).FirstOrDefault();
                    if (s == null)
                    {
                        s = new SystemConfiguration()
                        {
                            ShopId = model.CId,
                            ParentId = model.PId
                        };
                        SystemService.AddEntity(s);
                    }
                    CommonHelper.AppLogger.InfoFormat("更新员工");
                }
            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat("RefreshEmployee:" + ex.ToString());
                return Ok(-1);
            }
            return Ok(1);
        }

        /// <summary>
        /// 本地同步会员指纹
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("SyncLocalMember")]
        public IHttpActionResult SyncLocalMember([FromBody]MemberModel model)
        {
            try
            {
                if (model == null)
                {
                    return this.Ok();
                }

                // IsUpdate chooses between replacing the template of an existing member record and
                // inserting a new record.
                if (model.IsUpdate)
                {
                    // Null ids become "" and the rest are lowercased, so the lookup matches the
                    // lowercase values this controller stores.
                    model.FPId = string.IsNullOrEmpty(model.FPId) ? "" : model.FPId.ToLower();
                    model.MemberId = string.IsNullOrEmpty(model.MemberId) ? "" : model.MemberId.ToLower();

                    Member member = Members.LoadEntity(c => c.FPId == model.FPId && c.MemberId == model.MemberId && c.FPMode == FPMode.Member).FirstOrDefault();
                    // When no record matches FPId, MemberId and member mode, the update is dropped
                    // without any log entry.
                    if (member != null)
                    {
                        member.Fingerprint = model.FPStr;
                        member.ShopId = model.ShopId.ToLower();
                        member.ParentId = model.ParentShopId.ToLower();
                        member.Version = model.FPVersion;
                        Members.UpdateEntity(member);

                        // Remove then re-add under the same Id, so the in-memory matcher uses the
                        // new template instead of the old one.
                        fph.DBDelOne((int)member.Id);
                        fph.DBAdd((int)member.Id, model.FPStr);
                    }
                }
                else
                {
                    // This branch lowercases without null guards, so a missing ShopId, ParentId,
                    // MemberId or FPId throws; the exception is caught and only logged.
                    Member member = new Member()
                    {
                        ShopId = model.ShopId.ToLower(),
                        ParentId = model.ParentShopId.ToLower(),
                        MemberId = model.MemberId.ToLower(),
                        Fingerprint = model.FPStr,
                        Version = model.FPVersion,
                        FPId = model.FPId.ToLower(),
                        FPMode = FPMode.Member,
                        CommonStatus = CommonStatus.Active,
                    };
                    Members.AddEntity(member);

                    // The row is read back by FPId and MemberId to get its database Id for the
                    // in-memory entry; if several rows match, FirstOrDefault picks one.
                    Member m = Members.LoadEntity(c => c.FPId == member.FPId && c.MemberId == member.MemberId && c.FPMode == FPMode.Member).FirstOrDefault();
                    if (m != null)
                    {
                        fph.DBAdd((int)m.Id, model.FPStr);
                    }
                }
            }
            catch (Exception ex) 
            {
                CommonHelper.AppLogger.InfoFormat("SyncLocalMember:" + ex.ToString());
            }
            return this.Ok();
        }

        /// <summary>
        /// 删除 会员
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("DeleteMember")]
        public IHttpActionResult DeleteMember(RequestModel model)
        {
            try
            {
                if (model == null || model.Ids == null || !model.Ids.Any())
                {
                    return this.Ok();
                }

                // Ids are lowercased to match stored MemberId values.
                List<string> strIds = new List<string>();
                foreach (var item in model.Ids)
                {
                    strIds.Add(item.ToLower());
                }

                // Soft delete: matching rows are marked Deleted, not removed. There is no FPMode
                // filter, so employee rows with a listed MemberId are marked too.
                List<Member> list = Members.LoadEntity(c => strIds.Contains(c.MemberId)).ToList();
                list.ForEach(c => c.CommonStatus = CommonStatus.Deleted);
                Members.UpdateEntities(list.ToArray());
                // Each deleted row's template leaves the in-memory set after the database update.
                list.ForEach(c => fph.DBDelOne((int)c.Id));
                CommonHelper.AppLogger.InfoFormat("删除会员");
            }
            catch (Exception ex) 
            {
                CommonHelper.AppLogger.InfoFormat("DeleteMember:" + ex.ToString());
            }
            return this.Ok();
        }

        /// <summary>
        /// 删除 会员单个指纹
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("DeleteMemberCode")]
        public IHttpActionResult DeleteMemberCode([FromBody]MemberModel model)
        {
            try
            {
                // No null check on model; a null body throws here and is only logged.
                model.FPId = string.IsNullOrEmpty(model.FPId) ? "" : model.FPId.ToLower();
                model.MemberId = string.IsNullOrEmpty(model.MemberId) ? "" : model.MemberId.ToLower();
                // Targets one fingerprint of a member: MemberId and FPId together pick the row,
                // which is then soft-deleted and removed from memory.
                Member member = Members.LoadEntity(c => c.MemberId == model.MemberId && c.FPId == model.FPId && c.FPMode == FPMode.Member).FirstOrDefault();
                if (member != null)
                {
                    member.CommonStatus = CommonStatus.Deleted;
                    Members.UpdateEntity(member);

                    fph.DBDelOne((int)member.Id);
                }
            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat("DeleteMemberCode:" + ex.ToString());
            }
            return this.Ok();
        }

        [HttpPost]
        [Route("InsertEmployee")]
        public IHttpActionResult InsertEmployee(EmployeeModel model)
        {
            try
            {
                if (model == null)
                {
                    return Ok();
                }
                // Ids are stored as received, not lowercased. CommonStatus is left at the Member
                // default, while InitDataRam and QueryFingerPrint only return Active rows.
                Member ep = new Member()
                {
                    MemberId = model.EmployeeId,
                    ShopId = model.ShopId,
                    ParentId = model.ParentId,
                    Version = model.Version,
                    FPMode = FPMode.Employee,
                    Fingerprint = model.Fingerprint,
                    FPId = model.FPId,
                };
                Members.AddEntity(ep);
                // The new row is found again by employee id plus the exact template string, to get
                // the Id used as the in-memory key.
                Member mep = Members.LoadEntity(c => c.MemberId == model.EmployeeId && c.Fingerprint == model.Fingerprint).FirstOrDefault();
                if (mep != null)
                {
                    fph.DBAdd((int)mep.Id, mep.Fingerprint);
                }
                CommonHelper.AppLogger.InfoFormat("新增员工:" + model.EmployeeId);
            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat("InsertEmployee:" + ex.ToString());
            }

            return Ok();
        }

        [HttpPost]
        [Route("ModifyEmployee")]
        public IHttpActionResult ModifyEmployee(EmployeeModel model)
        {
            try
            {
                if (model == null)
                {
                    return Ok();
                }

                // OldCode finds the row by its current template string. If no row holds that exact
                // string, nothing changes and nothing is logged.
                Member ep = Members.LoadEntity(c => c.MemberId == model.EmployeeId && c.Fingerprint == model.OldCode).FirstOrDefault();
                if (ep != null)
                {
                    ep.Fingerprint = model.Fingerprint;
                    Members.UpdateEntity(ep);

                    // Same remove-then-add as in SyncLocalMember, keeping the in-memory entry
                    // keyed by the unchanged Id.
                    fph.DBDelOne((int)ep.Id);
                    fph.DBAdd((int)ep.Id, ep.Fingerprint);
                    CommonHelper.AppLogger.InfoFormat("修改员工:" + model.EmployeeId);
                }
            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat("ModifyEmployee:" + ex.ToString());
            }

            return Ok();
        }

        [HttpPost]
        [Route("DeleteEmployee")]
        public IHttpActionResult DeleteEmployee(EmployeeModel model)
        {
            try
            {
                if (model == null || model.Ids == null || !model.Ids.Any())
                {
                    return Ok();
                }
                // Ids are compared as received, not lowercased as in DeleteMember. The new status
                // comes from model.CommonStatus, so this endpoint can set any status, not only
                // Deleted.
                Member[] emps = Members.LoadEntity(c => model.Ids.Contains(c.MemberId) && c.FPMode == FPMode.Employee).ToArray();
                if (emps.Any())
                {
                    foreach (var item in emps)
                    {
                        item.CommonStatus = model.CommonStatus;
                    }
                    // The in-memory set is not changed here; it reflects these rows only after the
                    // next OpenDevice reload. The log line prints model.EmployeeId, not the Ids
                    // list.
                    Members.UpdateEntities(emps);
                    CommonHelper.AppLogger.InfoFormat("删除员工所有指纹" + model.EmployeeId);
                }
            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat("DeleteEmployee:" + ex.ToString());
            }

            return Ok();
        }

        [HttpPost]
        [Route("DeleteEmpCode")]
        public IHttpActionResult DeleteEmpCode(EmployeeModel model)
        {
            try
            {
                if (model == null)
                {
                    return Ok();
                }
                // Matches shop, employee and exact template string with no FPMode filter. Only the
                // status changes; the in-memory template stays.
                Member emp = Members.LoadEntity(c => c.ShopId == model.ShopId && c.MemberId == model.EmployeeId && c.Fingerprint == model.Fingerprint).FirstOrDefault();
                if (emp != null)
                {
                    emp.CommonStatus = model.CommonStatus;
                    Members.UpdateEntity(emp);
                    CommonHelper.AppLogger.InfoFormat("删除员工单个指纹" + model.EmployeeId);
                }
            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat("DeleteEmpCode:" + ex.ToString());
            }

            return Ok();
        }

        [HttpPost]
        [Route("InitDevice")]
        public IHttpActionResult InitDevice()
        {
            try
            {
                // Returns the sensor's own result code; -1 is returned only when an exception is
                // thrown.
                int ret = fph.InitialSensor();
                return this.Ok(ret);
            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat("InitDevice:" + ex.ToString());
            }
            return this.Ok(-1);
        }

        /// <summary>
        /// 打开指纹驱动
        /// </summary>
        /// <param name="fpModel">指纹类型</param>
        /// <param name="shopId">门店Id</param>
        /// <param name="parentId">集团Id</param>
        /// <param name="index">-1表示不区分机器，0表示为0号机器[指纹仪是USB类型的接口]</param>
        /// <returns></returns>
        [HttpGet]
        [Route("OpenDevice")]
        public IHttpActionResult OpenDevice([FromUri]string shopId, string parentId, int fpModel = 0, int index = 0)
        {
            try
            {
                // Lowercased so InitDataRam's comparison matches lowercased stored ShopId and
                // ParentId values.
                shopId = string.IsNullOrEmpty(shopId) ? "" : shopId.ToLower();
                parentId = string.IsNullOrEmpty(parentId) ? "" : parentId.ToLower();
                // A non-zero open result goes back as-is and no templates are loaded; only 0 leads
                // on to InitDataRam.
                int open = fph.OpenDevice(index);
                if (open != 0)
                {
                    return this.Ok(open);
                }
                // The count returned by InitDataRam is ignored, so the caller gets 0 even when
                // loading failed or found no rows.
                InitDataRam(fpModel, shopId, parentId);
                return Ok(open);
            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat("OpenDevice:" + ex.ToString());
            }
            // An exception here yields an empty Ok, not the -1 the other device endpoints return.
            return this.Ok();
        }

        [HttpPost]
        [Route("CloseDevice")]
        public IHttpActionResult CloseDevice()
        {
            try
            {
                int ret = fph.CloseDevice();

                return this.Ok(ret);
            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat("CloseDevice:" + ex.ToString());
            }
            return this.Ok(-1);
        }

        /// <summary>
        /// 获取指纹
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("GetFingerprint")]
        public IHttpActionResult GetFingerprint([FromUri]bool isNewBegin=false, int times = 0)
        {
            try
            {
                // The response is the shared fp object, not ret. When ret is -2, fpc's matched Id
                // is resolved to a person and copied into fp.PersonId before returning.
                int ret = fph.Registration(isNewBegin, times);
                if (ret == -2)
                {
                    GetPersonId(fpc);
                    fp.PersonId = fpc.PersonId;
                }
                return Ok(fp);
            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat("GetFingerprint:" + ex.ToString());
            }
            return this.Ok(-1);
        }

        /// <summary>
        /// 1:1
        /// </summary>
        /// <param name="strTemp1"></param>
        /// <param name="strTemp2"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("Match")]
        public IHttpActionResult DBMatch([FromUri]string strTemp1,string strTemp2)
        {
            // Null or empty templates are rejected with a message string, still as 200 OK.
            if (strTemp1 ==null || strTemp2 == null || strTemp1 == ""|| strTemp2 =="")
            {
                return Ok("指纹不能为空");
            }
            try
            {
                // One-to-one comparison of the two template strings; the handle's result is
                // returned unchanged.
                return Ok(fph.DBMatch(strTemp1, strTemp2));
            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat("Match:" + ex.ToString());
            }
            return this.Ok(-1);
        }

        [HttpGet]
        [Route("Verify")]
        public IHttpActionResult DBIdentify([FromUri]int errorTimes=0)
        {
            try
            {
                // A fresh comparison per request, unlike GetFingerprint's shared fpc, so
                // concurrent Verify calls don't overwrite each other's result.
                FPComparison comparison = new FPComparison();
                int score = fph.DBIdentify(comparison, errorTimes);
                // Score 0 is handled as a hit: GetPersonId looks up comparison.FPId, for example
                // row Id 42, and fills PersonId with that row's MemberId. Any other value is
                // stored in Score and no lookup happens.
                if(score == 0)
                {
                    GetPersonId(comparison);
                }
                else
                {
                    comparison.Score = score;
                }
                return Ok(comparison);
            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat("Verify:" + ex.ToString());
            }
            return this.Ok(-1);
        }

       [HttpPost]
        [Route("StopGet")]
        public IHttpActionResult StopGet()
        {
            // Sets a static flag on FingerprintsHandle shared by all requests; nothing in this
            // controller sets it back to false.
            FingerprintsHandle.IsStop = true;
            return Ok();
        }

        [HttpGet]
        [Route("QueryFingerPrint")]
        public IHttpActionResult QueryFingerPrint(int fpModel)
        {
            try
            {
                // fpModel is cast to FPMode without a range check. Any exception answers an empty
                // string rather than an array.
                Member[] m=Members.LoadEntity(c => c.FPMode == (FPMode)fpModel && c.CommonStatus == CommonStatus.Active).ToArray();
                return this.Ok(m);
            }
            catch (Exception)
            {
                return Ok("");
            }
        }

        /// <summary>
        /// Returns the count from AddDatasToRam, or 0 when no rows match or an exception is caught.
        /// </summary>
        private int InitDataRam(int fpModel, string shopId, string parentId)
        {
            int ret = 0;
            try
            {
                // Memory is cleared before the query, so if the load throws, the template set
                // stays empty until the next OpenDevice.
                fph.ClearRamData();

                // A row is loaded if either id matches. With shopId "a" and parentId "p", rows
                // (a,p), (b,p) and (a,q) are all loaded. FPId carries the database row Id, which
                // GetPersonId later looks up.
                List<FPComparison> members = Members.LoadEntity(c => c.FPMode == (FPMode)fpModel && c.CommonStatus == CommonStatus.Active && (c.ShopId == shopId || c.ParentId == parentId))
                        .Select(c => new FPComparison()
                        {
                            FPId = c.Id,
                            StrFPTemplate = c.Fingerprint,
                        }).ToList();
                if (members.Any())
                {
                    ret = fph.AddDatasToRam(members);
                }

            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat("InitDataRam:" + ex.ToString());
            }
            return ret;
        }

        private void GetPersonId(FPComparison fpc)
        {
            try
            {
                // Only Active rows resolve. For a deleted or missing row, PersonId and FPServiceId
                // are left unchanged. The parameter hides the static fpc field.
                Member member = Members.LoadEntity(c => c.Id == fpc.FPId && c.CommonStatus == CommonStatus.Active).FirstOrDefault();
                if (member != null)
                {
                    fpc.PersonId = member.MemberId;
                    fpc.FPServiceId = member.FPId;
                }
            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat("GetPersonId:" + ex.ToString());
            }
        }
    }
}
