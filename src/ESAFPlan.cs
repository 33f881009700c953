using System;

    /// <summary>
    /// 智能分发方案
    /// </summary>
    public class ESAFPlan : BOItem
    {
        /// <summary>
        /// 等于id
        /// </summary>
        public int Id;
        internal int _id = 0;


        /// <summary>
        /// 用户id
        /// </summary>
        public int UserId;
        /// <summary>
        /// 创建者id
        /// </summary>
        public int CreatorId;
        /// <summary>
        /// 类型
        /// </summary>
        public int Type;
        /// <summary>
        /// 验证是否允许空值，0是，1否
        /// </summary>
        public bool ValidNotNull;
        /// <summary>
        /// 名称
        /// </summary>
        public string Name = "";
        /// <summary>
        /// 获取临时描述
        /// </summary>
        public ESSchedule Schedule = new ESSchedule();
        /// <summary>
        /// 全宗id
        /// </summary>
        public string RtIds = "";
        /// <summary>
        /// 全宗名
        /// </summary>
        public string RtNames = "";

        /// <summary>
        /// 用户名
        /// </summary>
        public string UserName = "";
        /// <summary>
        /// 创建者名称
        /// </summary>
        public string CreatorName = "";
        /// <summary>
        /// 是否启用
        /// </summary>
        public bool Enable = true;

        /// <summary>
        /// 用户id回车分隔的列表(使用临时描述相关字段值)
        /// </summary>
        public string UserIds = "";

        /// <summary>
        /// 整理方式,1整理 2整理并保持 <see cref="FillType"/>
        /// </summary>
        public int FillType = 2;

        /// <summary>
        /// Copies the loaded id into _id and marks the plan as stored, so later saves know it
        /// already exists.
        /// </summary>
        override internal void __n517a53d11601961337305597()
        {
            this._id = this.Id;
            this.ExistsInDB = true;
        }
    }
