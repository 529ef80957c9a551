namespace Common.Log
{
    /// <summary>
    /// The member names are written into file names and line tags, and the LogAllowLevel setting is
    /// matched against them, so renaming a member changes both.
    /// </summary>
    public enum ErrLevel
    {
        /// <summary>
        /// 错误
        /// </summary>
        Error,
        /// <summary>
        /// 警告
        /// </summary>
        Warn,
        /// <summary>
        /// 调试
        /// </summary>
        Debug,
        /// <summary>
        /// 信息
        /// </summary>
        Info,
        /// <summary>
        /// 状态
        /// </summary>
        Status,
        /// <summary>
        /// 测试
        /// </summary>
        Test
    }

    /// <summary>
    /// The member name becomes a subfolder of the day folder. Unknown means no subfolder.
    /// </summary>
    public enum PathEnum
    {
        /// <summary>
        /// 未知文件
        /// </summary>
        Unknown,
        /// <summary>
        /// 图像质量
        /// </summary>
        ImageQuality,
        /// <summary>
        /// Gamma校准
        /// </summary>
        GammaCalibration,
        /// <summary>
        /// 热温校正
        /// </summary>
        HotTemp,
        /// <summary>
        /// 红蓝校正
        /// </summary>
        RL
    }

}
