/// <summary>
/// WebApi日志设置
/// </summary>
public class ESWebApiLogSetting : BOItem
{
    /// <summary>
    /// 日志保留天数
    /// </summary>
    public int KeepTimeDays { get; set; }
    /// <summary>
    /// 是否保存响应内容
    /// </summary>
    public bool SaveResponse { get; set; }

    /// <summary>
    /// Settings are read and written whole, so there are no tracked old values to copy here.
    /// </summary>
    internal override void _oldValFromCur()
    {
    }
}
