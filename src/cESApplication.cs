using System.Web;
using Newtonsoft.Json;
using ObraVan;

    /// <summary>
    /// 应用对象
    /// </summary>
    public class cESApplication : BOItem
    {

        public int AppId;
        /// <summary>
        /// _id, _name and _alias keep the values as loaded, so later changes to AppId, AppName and
        /// Alias can be compared against them.
        /// </summary>
        internal int _id = 0;
        /// <summary>
        /// 名称
        /// </summary>
        public string AppName = "";
        internal string _name = "";
        /// <summary>
        /// 简称
        /// </summary>
        public string Alias = "";
        internal string _alias = "";
        /// <summary>
        /// 应用数据库名称
        /// </summary>
        public string Db = "";
        /// <summary>
        /// 指定应用文件物理路径
        /// </summary>
        public string DbPath = "";
        /// <summary>
        /// 图标
        /// </summary>
        public string Icon = "";
        /// <summary>
        /// 应用用户是否允许使用多个密码访问本模块
        /// </summary>
        public bool MultiPwd;
        /// <summary>
        /// 允许多少次口令不正确, 0: 不检查
        /// </summary>
        public int MaxUn;

        /// <summary>
        /// 同步vrs到目标库的范围
        /// </summary>
        public CESEnum_SyncRole SyncRole = CESEnum_SyncRole.All;

        /// <summary>The id, name and alias as stored, by which an update finds the row after a change.</summary>
        public int OldAppId { get => _id; set => _id = value; }
        public string OldAppName { get => _name; set => _name = value; }
        public string OldAlias { get => _alias; set => _alias = value; }

        /// <summary>Once its row is written: the application as stored, its current id, name and alias the original ones.</summary>
        public void InitConnState() => __n517a53d11601961337305597();

        /// <summary>
        /// Snapshots the id, name and alias and marks the application as already stored.
        /// </summary>
        override internal void __n517a53d11601961337305597()
        {
            this._id = this.AppId;
            this.ExistsInDB = true;
            this._name = this.AppName;
            this._alias = this.Alias;
        }
    }
