using ObraVan;

namespace ESPlus.Application.HomeInfo
{
    /// <summary>
    /// 轨迹信息对象
    /// </summary>
    public class ESLocation : BOItem
    {
        /// <summary>
        /// 语音单号
        /// </summary>
        public string RcId = "";
        /// <summary>
        /// 语音地理位置
        /// </summary>
        public string Address = "";
        /// <summary>
        /// 真实纬度 计算过程中使用
        /// </summary>
        public double RealLatitude = 0;
        /// <summary>
        /// 真实经度 计算过程中使用
        /// </summary>
        public double RealLongitude = 0;
        /// <summary>
        /// 校正后纬度，直接显示使用
        /// </summary>
        public double Latitude = 0;
        /// <summary>
        /// 校正后经度，直接显示使用
        /// </summary>
        public double Longitude = 0;
        /// <summary>
        /// 轨迹名称
        /// </summary>
        public string Name = "";
    }
}
