/*
 * Schedules RefreshShopsJob on the default Quartz scheduler to run at once and then every
 * IntervalSeconds; each run posts one refresh request per shop stored in SystemConfiguration.
 */
using Quartz;
using Quartz.Impl;
using SolriRio.API;
using SolriRio.Data.BLL;
using SolriRio.Data.IBLL;
using SolriRio.Update;
using System;
using System.Threading.Tasks;

namespace SolriRio.Quartz
{
    /// <summary>
    /// 指纹发送器：启动时及之后每隔一段时间刷新已记录门店的会员指纹
    /// </summary>
    public class FingerprintsSender
    {
        /// <summary>
        /// 刷新间隔（秒）
        /// </summary>
        public const int IntervalSeconds = 10;

        public void Start()
        {
            try
            {
                // Blocks on the scheduler tasks; any failure is logged and Start returns without
                // throwing.
                IScheduler scheduler = StdSchedulerFactory.GetDefaultScheduler().Result;
                IJobDetail job = JobBuilder.Create<RefreshShopsJob>().Build();
                ITrigger trigger = TriggerBuilder.Create().StartNow()
                    .WithSimpleSchedule(s => s.WithIntervalInSeconds(IntervalSeconds).RepeatForever()).Build();
                scheduler.ScheduleJob(job, trigger).Wait();
                scheduler.Start().Wait();
            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat("FingerprintsSender:" + ex.ToString());
            }
        }
    }

    /// <summary>
    /// 刷新每个已记录门店的会员指纹
    /// </summary>
    [DisallowConcurrentExecution]
    public class RefreshShopsJob : IJob
    {
        private static readonly ISystemConfigurationService SystemService = new SystemConfigurationService();

        /// <summary>
        /// Runs synchronously; with DisallowConcurrentExecution, a run longer than the interval
        /// delays the next one instead of overlapping it.
        /// </summary>
        public Task Execute(IJobExecutionContext context)
        {
            // One try covers the whole loop, so a failing request ends the run and the remaining
            // shops wait for the next one.
            try
            {
                foreach (var shop in SystemService.LoadEntity(c => true))
                {
                    HttpClientHelper.PostRequest(new RequestModel { CId = shop.ShopId, PId = shop.ParentId });
                }
            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat("RefreshShopsJob:" + ex.ToString());
            }
            return Task.CompletedTask;
        }
    }
}
