/*
 * Runs one update attempt when the service starts. An IAutoUpdater performs the update, and any
 * exception is logged with its full text and sets a flag that triggers a rollback. The exception
 * type only changes the logged message, since every catch leads to the same rollback.
 */
using System;
using SolriRio.Update;
using static SolriRio.Update.CommonHelper;
using System.Net;
using System.Xml;

namespace SolriRio.Autoupgrade
{
    public class AutoupgradeApp
    {
        protected IDisposable WebApplication;
        public void Start()
        {
            InitCheckUpdate();
        }

        /// <summary>
        /// Nothing to stop, because Start runs the whole update synchronously before returning.
        /// </summary>
        public void Stop() { }
        private void InitCheckUpdate()
        {
            // The catch blocks set this and the finally block reads it, so a rollback happens only
            // after Update throws.
            var isRollback = false;
            IAutoUpdater autoUpdater = new AutoUpdater();
            try
            {
                autoUpdater.Update();
            }
            catch (WebException ex)
            {
                AppLogger.InfoFormat("服务器连接失败：" + ex.ToString());
                isRollback = true;
            }
            catch (XmlException ex)
            {
                AppLogger.InfoFormat("下载更新文件错误：" + ex.ToString());
                isRollback = true;
            }
            catch (NotSupportedException ex)
            {
                AppLogger.InfoFormat("升级文件配置错误：" + ex.ToString());
                isRollback = true;
            }
            catch (ArgumentException ex)
            {
                AppLogger.InfoFormat("下载升级文件错误：" + ex.ToString());
                isRollback = true;
            }
            catch (Exception ex)
            {
                AppLogger.InfoFormat("更新过程中出现错误：" + ex.ToString());
                isRollback = true;
            }
            finally
            {
                if (isRollback)
                {
                    try
                    {
                        // A failing rollback is logged and swallowed, so Start still returns
                        // normally when both the update and the rollback fail.
                        autoUpdater.RollBack();
                    }
                    catch (Exception ex)
                    {
                        AppLogger.InfoFormat("升级失败，回滚过程中出现错误：" + ex.ToString());
                    }
                }
            }
        }

    }
}
