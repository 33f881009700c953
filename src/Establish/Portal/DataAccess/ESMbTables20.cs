/*
 * Builds the tables and fields that a scenario exposes for a template, grouped by table id. GetAll
 * reads the fields configured for the scenario and falls back to every field of the template when
 * none are configured. It then adds, as hidden fields, the fields of the related master-data
 * templates listed by _getMainRtId. Both recordsets go through _carry, which shares one dictionary
 * and one id set across calls, so each table is created once and each field is added once.
 * ExistsFld and FindByKey then search the stored result.
 */
using System;
using ObraVan;
using Establish.Portal.Entities;
using System.Collections.Generic;

namespace Establish.Portal.DataAccess
{
    /// <summary>
    /// 联查字段数据操作单例
    /// </summary>
    public class ESMbTables20:BOSet
    {
        /// <summary>
        /// Replaced as a whole only when GetAll succeeds.
        /// </summary>
        List<ESMbTable20> _MbTables = new List<ESMbTable20>();

        public ESMbTables20()
        { }
        public ESMbTables20(CESTypeConnState oConnState)
            : this()
        {
            this.Connect(oConnState,"","");
        }
        public List<ESMbTable20> MbTables { get => _MbTables; }

        /// <summary>
        /// 取模板关联的主数据模板ID列表
        /// </summary>
        /// <param name="rtId">模板Id</param>
        /// <returns></returns>
        private string _getMainRtId(string rtId)
        {
            string result = "";
            // Single quotes are doubled so the id stays inside the quoted SQL literal; a null id
            // becomes the empty string.
            string safeRtId = (rtId ?? "").Replace("'", "''");

            string strSQL = "SELECT ListFill as RtfId FROM ES_v_RTFSTD WHERE RtfId IN (SELECT RtfId FROM ES_v_Rtfs WHERE RtId='" + safeRtId + "')";
            IDBAccessor oDba = string.IsNullOrEmpty(m_sLocalDbKey) ? this.m_oDba : this.GetLocalDba("", "");
            IESRecordset oRs = oDba.ExecQuery(strSQL);
            string rtfidlist = "";
            while (!oRs.eof)
            {
                // Each comma-separated ListFill entry must contain "->". The text after the first
                // "->" is appended to result with a comma separator, so "a->12,b->15" adds 12 and
                // 15.
                rtfidlist = oRs.get_fieldsText(0, "");
                if (!string.IsNullOrEmpty(rtfidlist))
                {
                    string[] arryList = rtfidlist.Split(',');
                    foreach (string item in arryList)
                    {
                        string str = item.Split(new string[] { "->" }, StringSplitOptions.None)[1];
                        Pubfunc.f_appItemToList(str, ref result, ",", false);
                    }
                }
                oRs.MoveNext();
            }
            // Also adds the destination field ids of the fill rules that belong to the template.
            strSQL = "SELECT f.RtfIdDest as RtfId from ES_v_RuleFill f,ES_Rules r where r.RuleId = f.RuleId and r.RtId='" + safeRtId + "'";
            oRs = oDba.ExecQuery(strSQL);
            while (!oRs.eof)
            {
                string str = oRs.get_fieldsInt(0, 0).ToString();
                Pubfunc.f_appItemToList(str, ref result, ",", false);
                oRs.MoveNext();
            }
            return result;
        }


        /// <summary>
        /// 查询活动情境规定字段列表及默认主数据字段
        /// </summary>
        /// <param name="rtId">模板标识</param>
        /// <param name="rwFlag">情境类型</param>
        /// <returns></returns>
        public bool GetAll(string rtId, Enum_ScenarioType rwFlag, int tId = 0)
        {
            this.m_err.Reset();
            IESRecordset rsRelatedFld = null;
            try
            {
                // dict finds a table by RttId, hRtfIds holds every field id already placed, and
                // listTables keeps tables in first-seen order. Both _carry calls share them, so
                // related fields join tables already built and never repeat a scenario field.
                System.Collections.Generic.Dictionary<int, ESMbTable20> dict = new Dictionary<int, ESMbTable20>();
                System.Collections.Generic.HashSet<int> hRtfIds = new HashSet<int>();
                System.Collections.Generic.List<ESMbTable20> listTables = new List<ESMbTable20>();
                cESParams paras = new cESParams();
                paras.SetText(0, "LinkId", rtId, false, false, null);
                paras.SetInt(1, "ScenarioType", (int)rwFlag, false, null);
                paras.SetInt(2, "TId", tId, false, null);
                // Ordering by RttId, then RtfId, keeps each table's rows together, which _carry
                // needs.
                IESRecordset rsMain = this.m_oDba.SelectTable("ES_v_MbScenarioField", "RttId,DtName,Style,FldName,RtfId,Title,Hidden", paras, "RttId, RtfId");
                if (this.m_oDba.errNumber != 0)
                {
                    this.m_err.SetError(this.m_oDba.errNumber, this.m_oDba.errDescription, "", CESEnum_ErrType.Customed);
                    return false;
                }
                // With nothing configured, every template field is taken, titled by its field name
                // and left visible.
                if (rsMain.eof)
                {
                    IDBAccessor oDba = string.IsNullOrEmpty(m_sLocalDbKey) ? this.m_oDba : this.GetLocalDba("", "");
                    paras.Clear();
                    paras.SetText(0, "RtId", rtId, false, false, null);
                    rsMain = oDba.SelectTable("ES_v_RTFS", "RttId,DtName,Style,FldName,RtfId,FldName as Title, 0 as Hidden", paras, "RttId, RtfId");
                }
                this._carry(ref dict, ref hRtfIds, ref listTables, rsMain);

                //2：取主数据的模板ID
                string mainRtfIdlist = _getMainRtId(rtId);

                if (!string.IsNullOrEmpty(mainRtfIdlist))
                {
                    IDBAccessor oDba1 = string.IsNullOrEmpty(m_sLocalDbKey) ? this.m_oDba : this.GetLocalDba("", "");
                    paras.Clear();
                    paras.SetText(0, "RtfId", "(" + mainRtfIdlist + ")",true,false, "IN");
                    // Hidden is forced to 1, so every related field not already present enters the
                    // result as hidden.
                    rsRelatedFld = oDba1.SelectTable("ES_v_RTFS", "RttId,DtName,Style,FldName,RtfId,FldName as Title, 1 as Hidden", paras, "RttId, RtfId");
                    if (oDba1.errNumber != 0)
                    {
                        this.m_err.SetError(oDba1.errNumber, oDba1.errDescription, "", CESEnum_ErrType.Customed);
                        return false;
                    }
                    this._carry(ref dict, ref hRtfIds, ref listTables, rsRelatedFld);
                }
                this._MbTables = listTables;
                return true;
            }
            catch (Exception ex)
            {
                this.m_err.SetError(ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                // A using block on the variable disposes the related-field recordset if it was
                // opened and does nothing while it is null.
                using (rsRelatedFld) { }
            }
        }

        /// <summary>
        /// Example: rows (RttId 5, RtfId 10), (5, 11), (7, 12) build table 5 with fields 10 and 11
        /// and table 7 with field 12. A second call with rows (5, 13), (7, 12) finds table 5 in
        /// dict, adds field 13 and skips field 12.
        /// </summary>
        private void _carry(ref Dictionary<int, ESMbTable20> dict,ref HashSet<int> hRtfIds, ref List<ESMbTable20> listTables, IESRecordset rs)
        {
            if (rs.eof)
                return;
            ESMbTable20 t = null;
            int intRttId = 0;
            int lastRttId = 0;
            List<ESMbField20> fList = null;

            while (!rs.eof)
            {
                int intRtfId = rs.get_fieldsInt("RtfId", 0);
                if (hRtfIds.Contains(intRtfId))
                {
                    //避免重复添加同一字段。
                    rs.MoveNext();
                    continue;
                }
                hRtfIds.Add(intRtfId);

                intRttId = rs.get_fieldsInt("RttId", 0);
                // The table is looked up only when RttId changes from the previous row, and
                // lastRttId starts at 0 on every call.
                if (intRttId != lastRttId)
                {
                    if (dict.TryGetValue(intRttId, out t))
                    {
                        fList = t.Fields;
                    }
                    else
                    {
                        t = new ESMbTable20();
                        t.RttId = intRttId;
                        t.Title = rs.get_fieldsText("DtName", "");
                        t.Style = rs.get_fieldsInt("Style", 0);

                        fList = new List<ESMbField20>();
                        t.Fields = fList;
                        listTables.Add(t);
                        dict.Add(intRttId, t);
                    }

                    lastRttId = intRttId;
                }
                ESMbField20 r = null;
                r = new ESMbField20();
                r.RtfId = intRtfId;
                r.Name = rs.get_fieldsText("FldName", "");
                r.Title = rs.get_fieldsText("Title", "");
                r.Hidden = !(rs.get_fieldsInt("Hidden", 0) == 0);
                fList.Add(r);
                rs.MoveNext();
            }
        }

        /// <summary>
        /// Returns the table of the first matching field, searching tables in list order. For rtfId
        /// 0 it returns false at once and leaves rttId as passed; otherwise rttId is reset to 0
        /// first.
        /// </summary>
        public bool ExistsFld(int rtfId, ref int rttId)
        {
            if (rtfId == 0) return false;
            rttId = 0;
            foreach (var item in this._MbTables)
            {
                var vv = item.Fields.Find(v => v.RtfId == rtfId);
                if (vv != null)
                {
                    rttId = item.RttId;
                    return true;
                }   
            }
            return false;
        }
        /// <summary>
        /// Linear scan for the first table with this RttId; 0 returns null.
        /// </summary>
        public ESMbTable20 FindByKey(int rttId)
        {
            if (rttId==0) return null ;
            foreach (var item in _MbTables)
            {
                if (item.RttId == rttId) return item;
            }
            return null;
        }
        /// <summary>
        /// Left empty; this class reads through SQL text and recordsets rather than a declared main
        /// table.
        /// </summary>
        protected override void Init_()
        {
        }

        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }
    }
}
