/*
 * Reads per-user counts from ES_v_MbDoneNum into DoneNum_ objects, one for each row, sorted on
 * RtName. DoneNumRepository declares the columns in Init_, and GetAll filters on ComBy and copies
 * each returned row through getR, which also stores the row's string form as the object's text.
 * set2table maps a DoneNum_ back onto the same columns.
 */
using System.Collections.Generic;

using ObraVan;
using System.Data.SqlClient;
using System.Data.OleDb;

namespace CLES
{
    /// <summary>
    /// Holds one count row. Text can be changed only through SetText, and IconProp is a public
    /// field rather than a property.
    /// </summary>
    public class DoneNum_
    {
        private int _ComBy;
        private string _RtId;
        private string _RtName;
        private int _TaskId;
        private string _TaskName;
        private int _Num;
        public int ComBy
        {
            get { return _ComBy; }
            set { _ComBy = value; }
        }

        public string RtId
        {
            get { return _RtId; }
            set { _RtId = value; }
        }

        public string RtName
        {
            get { return _RtName; }
            set { _RtName = value; }
        }

        public int TaskId
        {
            get { return _TaskId; }
            set { _TaskId = value; }
        }
        public string TaskName
        {
            get { return _TaskName; }
            set { _TaskName = value; }
        }

        public int Num
        {
            get { return _Num; }
            set { _Num = value; }
        }

        /// <summary>
        /// Text is read-only from outside; getR fills it through SetText.
        /// </summary>
        public string Text
        {
            get { return _text; }
        }

        public void SetText(string s)
        {
            _text = s;
        }

        /// <summary>
        /// Starts empty, so Text is "" until SetText is called.
        /// </summary>
        private string _text = "";
        public DoneNum_()
        { }

        /// <summary>
        /// Filled by getR from the IconProp column.
        /// </summary>
        public string IconProp = "";
    }

    public class DoneNumRepository : BOSet
    {
        #region 构造函数
        /// <summary>
        /// Declares only a view name and no alternate key.
        /// </summary>
        protected override void Init_()
        {
            this.MainTable.SetTableName("ES_v_MbDoneNum", "", "", "", "");
            this.MainTable.AddField("ComBy", ESDataTypes._Number, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("RtId", ESDataTypes._String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("RtName", ESDataTypes._String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("TaskId", ESDataTypes._Number, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("TaskName", ESDataTypes._String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("Num", ESDataTypes._Number, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
            this.MainTable.AddField("IconProp", ESDataTypes._String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true);
        }

        public DoneNumRepository()
        {
            Init_();
        }
        /// <summary>
        /// 构造函数，带数据库连接参数和数据库配置名称参数
        /// </summary>
        /// <param name="tdbConnState">数据库连接状态</param>
        public DoneNumRepository(ObraVan.CESTypeConnState tdbConnState)
            : this()
        {
            Connect(tdbConnState, "", "");
        }

        #endregion

        //获取栏目数据
        private CLES.DoneNum_ getR(int rowIndex = 0)
        {
            // Builds a new DoneNum_ from row rowIndex; GetAll passes each index from 0 to
            // RecordNum - 1.
            DoneNum_ rtData = new DoneNum_();
            rtData.ComBy = this.MainTable.GetFldValue<int>("ComBy", rowIndex);
            rtData.RtId = this.MainTable.GetFldValue<string>("RtId", rowIndex);
            rtData.RtName = this.MainTable.GetFldValue<string>("RtName", rowIndex);
            rtData.TaskId = this.MainTable.GetFldValue<int>("TaskId", rowIndex);
            rtData.TaskName = this.MainTable.GetFldValue<string>("TaskName", rowIndex);
            rtData.Num = this.MainTable.GetFldValue<int>("Num", rowIndex);
            // Stores the whole row's string form as the object's text, alongside the typed fields.
            rtData.SetText(this.MainTable.ToString(rowIndex));

            rtData.IconProp = this.MainTable.GetFldValue<string>("IconProp", rowIndex);            
            
            return rtData;
        }

        //从对象到原始表的数据传送
        private void set2table(CLES.DoneNum_ rtData)
        {
            // Writes the same column names that Init_ declares, one for each property, with
            // IconProp included.
            this.MainTable.SetFldValue("ComBy", rtData.ComBy);
            this.MainTable.SetFldValue("RtId", rtData.RtId);
            this.MainTable.SetFldValue("RtName", rtData.RtName);
            this.MainTable.SetFldValue("TaskId", rtData.TaskId);
            this.MainTable.SetFldValue("TaskName", rtData.TaskName);
            this.MainTable.SetFldValue("Num", rtData.Num);
            this.MainTable.SetFldValue("IconProp", rtData.IconProp);
        }

        #region 获取栏目数据
        /// <summary>
        /// The value GetList returns is not read; the loop copies RecordNum rows, and the method
        /// returns a list, never null.
        /// </summary>
        public List<DoneNum_> GetAll(int userId)
        {
            List<DoneNum_> list = new List<DoneNum_>();

            this.ClearValuesAndFilter();

            // Only rows whose ComBy equals userId are returned.
            this.MainTable.SetFilter("ComBy", userId, "=");
          

            // The sort argument "RtName" sits in the same position where DoneRepository passes
            // "ComDate desc".
            this.MainTable.GetList(false, "", "RtName");
            
            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                list.Add(getR(i));
            }
            return list;
        }
        #endregion

        /// <summary>
        /// Empty overrides; getR and set2table do the mapping.
        /// </summary>
        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }
    }

}
