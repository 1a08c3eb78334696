namespace SolriRio.Update
{
    /// <summary>
    /// 自动更新接口
    /// </summary>
    public interface IAutoUpdater
    {
        /// <summary>
        /// 升级
        /// </summary>
        void Update();
        /// <summary>
        /// 回滚
        /// </summary>
        void RollBack();
    }
}
