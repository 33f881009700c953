/*
 * Loads one user's done records for one task from ES_v_Done, ordered by ComDate descending, and
 * exposes them as DoneItem objects. DoneRepository declares the columns in Init_, filters on
 * TaskId and ComBy in GetAll, and maps each row through getR, which turns the Undo, _del and
 * CanWatchWfProc numbers into booleans. Donelist wraps a DoneRepository: its constructor connects
 * it, and its three-argument constructor runs the query and keeps either the items or the
 * repository's error. A failed query makes GetAll return null, while an empty result gives an
 * empty list.
 */
using System.Collections.Generic;

using ObraVan;
using System.Data.SqlClient;
using System.Data.OleDb;

namespace CLES
{
    #region donelist
    /// <summary>
    /// Holds one done row. In these files it is filled only by DoneRepository.getR, which does not
    /// copy State1, ComDate, ComBy, IfReadOnly or LstFiller into it.
    /// </summary>
    public class DoneItem
    {
        private string _rcId;
        private string _wiId;
        private string _piId;
        private int _taskId;
        private string _wiDesc;
        private string _rtId;
        private string _rtName;
        private string _taskName;
        /// <summary>
        /// IsFirst keeps the raw number from its column, unlike the three flags below, which are
        /// reduced to booleans.
        /// </summary>
        private int _isFirst;
        /// <summary>
        /// CanUndo is true only when the Undo column is exactly 1.
        /// </summary>
        private bool _canUndo;
        private bool _canDel;
        private bool _canWatchWfProc;

        public string RcId
        {
            get { return _rcId; }
            set { _rcId = value; }
        }

        public string WiId
        {
            get { return _wiId; }
            set { _wiId = value; }
        }
        public string PiId
        {
            get { return _piId; }
            set { _piId = value; }
        }

        public int TaskId
        {
            get { return _taskId; }
            set { _taskId = value; }
        }


        public string WiDesc
        {
            get { return _wiDesc; }
            set { _wiDesc = value; }
        }

        public string RtId
        {
            get { return _rtId; }
            set { _rtId = value; }
        }

        public string RtName
        {
            get { return _rtName; }
            set { _rtName = value; }
        }

        public string TaskName
        {
            get { return _taskName; }
            set { _taskName = value; }
        }

        public int IsFirst
        {
            get { return _isFirst; }
            set { _isFirst = value; }
        }

        public bool CanUndo
        {
            get { return _canUndo; }
            set { _canUndo = value; }
        }
        public bool CanDel
        {
            get { return _canDel; }
            set { _canDel = value; }
        }

        public bool CanWatchWfProc
        {
            get { return _canWatchWfProc; }
            set { _canWatchWfProc = value; }
        }
    }
    /// <summary>
    /// Neither constructor shown sets RtId, TaskId or Title; they keep their defaults unless a
    /// caller assigns them.
    /// </summary>
    public class Donelist: ESBaseObj
    {
        private string _rtId;
        private int _taskId;
        private string _title;

        public string RtId
        {
            get { return _rtId; }
            set { _rtId = value; }
        }

        public int TaskId
        {
            get { return _taskId; }
            set { _taskId = value; }
        }

        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        public List<DoneItem> Items
        {
            get { return _items; }
        }

        /// <summary>
        /// Starts as an empty list, so Items is never null, even when the query fails or no query
        /// has run.
        /// </summary>
        private List<DoneItem> _items = new List<DoneItem>();

        /// <summary>
        /// Created with the parameterless constructor and connected in the Donelist constructor
        /// with an empty configuration name.
        /// </summary>
        private DoneRepository rep = new DoneRepository();
        public Donelist(CESTypeConnState c)
        {
            rep.Connect(c, "", "");
        }

        /// <summary>
        /// Chaining to this(c) connects rep before GetAll runs.
        /// </summary>
        public Donelist(CESTypeConnState c,int taskId,int userId):this(c)
        {
            // Resets the error so that any error left on this object comes only from this query.
            ErrInfo.Reset();

            List<DoneItem> items = rep.GetAll(taskId, userId);
            // A null from GetAll means the query failed. The repository's error is copied here,
            // and Items stays the empty list.
            if (items == null)
            {
                this.SetErr(rep.ErrInfo);
                return;
            }

            _items = items;
        }

    }
    #endregion

    /// <summary>
    /// 已办记录集合
    /// </summary>
    public class DoneRepository : BOSet
    {
        #region 构造函数
        /// <summary>
        /// Only the view name is set and no alternate key is added, and this class has no save or
        /// delete method, so it is used only for reading.
        /// </summary>
        protected override void Init_()
        {
            this.MainTable.SetTableName("ES_v_Done", "", "", "", "");
            this.MainTable.AddField("RcId", ESDataTypes._String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("WiId", ESDataTypes._String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("PiId", ESDataTypes._String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("TaskId", ESDataTypes._Number, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("WiDesc", ESDataTypes._String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            // State1, ComDate, ComBy, IfReadOnly and LstFiller are declared but not mapped by
            // getR; GetAll uses ComBy as a filter and ComDate for sorting.
            this.MainTable.AddField("State1", ESDataTypes._Number, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("ComDate", ESDataTypes._Date, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("ComBy", ESDataTypes._Number, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("RtId", ESDataTypes._String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("RtName", ESDataTypes._String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("TaskName", ESDataTypes._String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("IfReadOnly", ESDataTypes._Number, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("IsFirst", ESDataTypes._Number, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("LstFiller", ESDataTypes._Number, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("Undo", ESDataTypes._Number, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("_del", ESDataTypes._Number, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("CanWatchWfProc", ESDataTypes._Number, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
         }

        public DoneRepository()
        {
            Init_();
        }
        /// <summary>
        /// 构造函数，带数据库连接参数和数据库配置名称参数
        /// </summary>
        /// <param name="tdbConnState">数据库连接状态</param>
        public DoneRepository(CESTypeConnState tdbConnState)
            : this()
        {
            // Connects with an empty configuration name, the same way Donelist connects its own
            // instance.
            this.Connect(tdbConnState, "", "");
        }

        #endregion

        #region 数据传送
        /// <summary>
        /// Maps row rowIndex to a new DoneItem; GetAll calls it for each index from 0 to RecordNum
        /// - 1.
        /// </summary>
        private DoneItem getR(int rowIndex = 0)
        {
            DoneItem donent = new DoneItem();
            donent.RcId = this.MainTable.GetFldValue<string>("RcId", rowIndex);
            donent.WiId = this.MainTable.GetFldValue<string>("WiId", rowIndex);
            donent.PiId = this.MainTable.GetFldValue<string>("PiId", rowIndex);
            donent.TaskId = this.MainTable.GetFldValue<int>("TaskId", rowIndex);
            donent.WiDesc = this.MainTable.GetFldValue<string>("WiDesc", rowIndex);
            donent.RtId = this.MainTable.GetFldValue<string>("RtId", rowIndex);
            donent.RtName = this.MainTable.GetFldValue<string>("RtName", rowIndex);
            donent.TaskName = this.MainTable.GetFldValue<string>("TaskName", rowIndex);
            donent.IsFirst = this.MainTable.GetFldValue<int>("IsFirst", rowIndex);
            // Any value other than 1, such as 0 or 2, gives false.
            donent.CanUndo = this.MainTable.GetFldValue<int>("Undo", rowIndex) == 1;
            donent.CanDel = this.MainTable.GetFldValue<int>("_del", rowIndex) == 1;
            donent.CanWatchWfProc = this.MainTable.GetFldValue<int>("CanWatchWfProc", rowIndex) == 1;
            return donent;
        }
        #endregion

        #region 获取所有栏目
        /// <summary>
        /// Both filters must match: taskId 5 and userId 12 return only rows where TaskId is 5 and
        /// ComBy is 12.
        /// </summary>
        public List<DoneItem> GetAll(int taskId,int userId)
        {
            // The error is reset at the start, so a null result always comes with the error from
            // this call.
            ErrInfo.Reset();

            List<DoneItem> items = new List<DoneItem>();

            this.ClearValuesAndFilter();

            this.MainTable.SetFilter("TaskId", taskId, "=");
            this.MainTable.SetFilter("ComBy", userId, "=");

            // The third argument sorts by ComDate descending, so items[0] is the row with the
            // latest ComDate.
            bool ok = this.MainTable.GetList(false, "", "ComDate desc");
            if (!ok)
            {
                // On failure, the table's error is copied to the repository and null is returned,
                // not an empty list; Donelist checks for this null.
                this.SetErr(this.MainTable.ErrInfo);
                return null;
            }
            items = new List<DoneItem>();

            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                items.Add(getR(i));
            }
            return items;
        }
        #endregion

        /// <summary>
        /// GetBO_ and SetBO_ are empty because getR does all the mapping.
        /// </summary>
        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }
    }

}
