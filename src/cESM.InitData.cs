/*
 * Receives business-table rows that have no ExcelServerRcId yet as data records, refreshes
 * templates linked to a changed one, and deletes a template's data. initData runs in two
 * transactions: the first copies the key columns of waiting rows into a session temp table,
 * numbers them with reserved ids, stamps the business rows and detail rows, and inserts ES_RepCase
 * rows and, with a workflow, work-item rows. The second hands the new ids to work_gd or work_st,
 * which run a fixed series of calls on this object for each record. The methods share this
 * object's transaction state through BeginTrans, CommitTrans, RollbackTrans and EndTrans, and its
 * database accessor m_oDba.
 */
using ESBasic;
using ESBasic.Helpers;
using System;
using ObraVan;
using ESCore;
using ESRule;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;


    /// <summary>
    /// 该对象不支持多线程。
    /// </summary>
    public partial class cESM : BaseDBOperator
    {
        #region 刷新临时表

        /// <summary>
        /// 某个模板发生字段的变更，刷新其他的与该模板发生了关联的模板
        /// </summary>
        /// <param name="rtId"></param>
        /// <returns></returns>
        public bool refreshTmpTableWithMap(string rtId)
        {
            // Finds every other template whose fields share a data-reference object with rtId and
            // calls refreshTmpTable on each one. Returns true even when none are found. A failure
            // partway through leaves the templates already refreshed as they are, records the
            // error and returns false.
            try
            {
                this.ClearErr();
                // The inner query collects the objects that rtId refers to. The outer query
                // returns the other templates that refer to the same objects, with the same
                // objType and refType filters, excluding rtId itself.
                string sql = "select distinct rtId from es_v_dataref where objId in (" +
                    "select distinct objId from es_v_dataref where objType=? and refType=? and rtId=?" +
                    ") and objType=? and refType=? and rtId<>?";
                // Six values are added, one for each ? in the query, in placeholder order. The
                // first three feed the inner select and the last three feed the outer select, so
                // the repeated names are intended.
                ObraVan.cESParams ps = new cESParams();
                DBHelper.SetCol(ref ps, "objType", 3, ESDataTypes.esdtInt, false, null, false, -1);
                DBHelper.SetCol(ref ps, "refType", 15, ESDataTypes.esdtInt, false, null, false, -1);
                DBHelper.SetCol(ref ps, "rtId", rtId, ESDataTypes.esdtString, false, null, false, -1);
                DBHelper.SetCol(ref ps, "objType", 3, ESDataTypes.esdtInt, false, null, false, -1);
                DBHelper.SetCol(ref ps, "refType", 15, ESDataTypes.esdtInt, false, null, false, -1);
                DBHelper.SetCol(ref ps, "rtId", rtId, ESDataTypes.esdtString, false, null, false, -1);
                IESRecordset rs = null;
                rs = this.m_oDba.ExecQuery(sql, ps, null);

                string id = "";
                while (!rs.eof)
                {
                    id = rs.get_fieldsText("rtId", "");
                    // Blank rtId values are skipped rather than refreshed.
                    if (!string.IsNullOrEmpty(id))
                    {
                        this.refreshTmpTable(id, false);
                    }
                    rs.MoveNext();
                }                
                return true;
            }
            catch (Exception ee)
            {
                this.SetErr(ee.ToString());
                return false;
            }
        }
        #endregion

        #region 接收数据

        /// <summary>
        /// 将业务表中尚未接收的记录接收为数据实例
        /// </summary>
        public bool initData(string para,ESRtTables rtts, ref string wiIds, ref string rcIds, ref string ruleNewCaseRcIds, int pageSize = 0, int userId = 0)
        {
            // success is passed by ref through every transaction call. The finally block hands it
            // to EndTrans whether the method returns normally, returns early or fails.
            bool success = false;
            this.ClearErr();
            this.abq();
            // A zero UserId on the current context is replaced by the userId argument, which
            // itself defaults to 0.
            if (this.xb.UserId == 0)
            {
                this.xb.UserId = userId;
            }
            try
            {
                // para is XML. Its root element carries mt (the main table name in rtts), pk,
                // rtid, wfOption, wftId, fillerOption, fillerField and filler. Each child element
                // names a detail table and holds jion elements that map main-table pk fields to
                // detail-table fk fields.
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(para);

                XmlElement ele = doc.DocumentElement;
                string s1 = Pubfunc.getNodeAttr(ele, "mt", "");
                ESRtTable rt = rtts.Item(s1);
                string t = rt.RefName;

                string s = "";

                cESParams dsps0 = new cESParams();

                // A row whose ExcelServerRcId is null has not been received yet. When there are
                // none, the method returns true before any transaction starts and leaves the ref
                // outputs unchanged.
                s = "select count(1) as count1 from {0} where ExcelServerRcId is null";//已经上传过的不再处理
                s = string.Format(s, rt.RefName);
                IESRecordset rsts = m_oDba.ExecQuery(s, dsps0);

                int iTotal = rsts.get_fieldsInt(0, 0);
                if (iTotal == 0)
                {
                    return true;//无需要接收的数据
                }

                // Example with pageSize 50: if 120 rows wait, iTotal becomes 50 and isAll stays
                // false; if 30 rows wait, iTotal stays 30 and isAll becomes true. iTotal decides
                // how many ids are reserved below.
                bool isAll = pageSize == 0;//0 means receive all
                if (!isAll)
                {
                    if (iTotal > pageSize)
                    {
                        iTotal = pageSize;
                    }
                    else
                    {
                        isAll = true;
                    }
                }

                // The first transaction covers temp-table filling, id assignment, stamping,
                // ES_RepCase creation and workflow rows, and ends with the commit after the
                // detail-table loop.
                this.BeginTrans(ref success);
                //1、收报表服务器表
                string pk = ele.GetAttribute("pk");
                // pk is a comma-separated list of field names. Each field must exist in the main
                // table, otherwise ThrowError aborts the call. Each field adds a column definition
                // to the temp table, a name to the insert list, and an "a.X=b.X" term to the join
                // condition.
                string[] pki = pk.Split(new Char[] { ',' });
                string rtId = ele.GetAttribute("rtid");
                // ExcelServerId numbers the temp rows from 1 in insert order. That number, offset
                // by each reserved start id, becomes rcId, wiId and piId.
                string exsql = "ExcelServerId int identity(1,1) not null";
                exsql = exsql + ",rcId nvarchar(20) collate database_default null";

                int wfOption = Pubfunc.getNodeAttr(ele, "wfOption", 0);
                bool ifUsewf = wfOption > 0;//是否使用了工作流
                int wftId = 0;
                if (ifUsewf)
                {
                    exsql = exsql + ",wiId nvarchar(20) collate database_default null,piId nvarchar(20) collate database_default null";
                    wftId = Pubfunc.getNodeAttr(ele, "wftId", 0);
                }

                string cols = ""; //需要从客户端传过来的列名
                string sCols = "";
                string swhere = "";
                // Wrapping the name in [# ] makes a SQL Server local temp table, visible only to
                // this connection.
                string temptablename = string.Format("[#{0}]", rt.Name);
                ESRtField field = null;
                for (int i = 0; i < pki.Length; i++)
                {
                    field = rt.Fields.Item(pki[i]);
                    if (field == null)
                    {
                        this.ThrowError(string.Format("No field named {0} in table {1}", pki[i], rt.Name));
                    }
                    sCols = "";
                    // Temp tables live in tempdb. Giving text columns collate database_default
                    // keeps later joins against the business tables free of collation conflicts.
                    if (field.BaseType == CESEnum_BaseType.esBaseTypeString || field.BaseType == CESEnum_BaseType.esBaseTypeNText)
                    {
                        sCols = "collate database_default";
                    }
                    Pubfunc.f_appItemToList(field.RealName + ' ' + field.InnerType + ' ' + sCols, ref exsql, ",", false);
                    Pubfunc.f_appItemToList(field.RealName, ref cols, ",", false);
                    Pubfunc.f_appItemToList(string.Format("a.{0}=b.{0}", field.RealName), ref swhere, " and ", false);
                }

                // fillerOption defaults to 1, so the filler user is read from each row's
                // fillerField column unless the option is set to something else.
                bool fillBySrv = Pubfunc.getNodeAttr(ele, "fillerOption", 1) == 1;
                string filler = "";
                if (fillBySrv)
                {
                    string fillerField = Pubfunc.getNodeAttr(ele, "fillerField", "");
                    field = rt.Fields.Item(fillerField);
                    if (field == null)
                    {
                        this.ThrowError(string.Format("No field named {0} in table {1}", fillerField, rt.Name));
                    }
                    filler = field.RealName;
                    s = "select b.{1} from {0} b where not exists (select 1 from ES_v_User u where b.{1} = u.userName) and b.ExcelServerRcId is null";//已经上传过的不再处理
                    s = string.Format(s, rt.RefName, filler);
                    IESRecordset rsds0 = m_oDba.ExecQuery(s, dsps0);
                    // If any waiting row names a user that is not in ES_v_User, those rows are
                    // deleted. CommitTrans runs before ThrowError, so the deletion is already
                    // committed when the call ends with false and the message naming the filler
                    // field.
                    if (!rsds0.eof) //填表人有无效的
                    {
                        string sdt = "";
                        while (!rsds0.eof)
                        {
                            Pubfunc.f_appItemToList(rsds0.get_fieldsText(0, ""), ref sdt, ",");
                            rsds0.MoveNext();
                        }
                        //删除掉这些记录
                        s = "delete b from {0} b where not exists (select 1 from ES_v_User u where b.{1} = u.userName) and b.ExcelServerRcId is null";//已经上传过的不再处理
                        s = string.Format(s, rt.RefName, filler);
                        m_oDba.ExecSql(ref s, dsps0);

                        this.CommitTrans(ref success);
                        this.ThrowError(em.gbz(em.gby(53172, ""), new string[] { field.Name }));
                    }
                    // The filler column is copied into the temp table so that ES_RepCase rows can
                    // be joined to ES_v_User by user name.
                    cols = cols + "," + filler;
                    sCols = "";
                    if (field.BaseType == CESEnum_BaseType.esBaseTypeString || field.BaseType == CESEnum_BaseType.esBaseTypeNText)
                    {
                        sCols = "collate database_default";
                    }
                    Pubfunc.f_appItemToList(filler + ' ' + field.InnerType + ' ' + sCols, ref exsql, ",", false);
                }
                s = string.Format("create table {0}({1})", temptablename, exsql);
                m_oDba.ExecSql(ref s, dsps0);

                s = "insert into {0} ({1}) select {2}{1} from {3} where ExcelServerRcId is null";
                // In paging mode only the first pageSize waiting rows are copied. Every later step
                // works from the temp table, so only those rows are received in this call.
                s = string.Format(s, temptablename, cols, !isAll ? " top " + pageSize : "", t);
                m_oDba.ExecSql(ref s, dsps0);

                string rcIdPrefix = "";
                string wiIdPrefix = "";
                string piIdPrefix = "";

                int lenRcId = 0;
                int lenWiId = 0;
                int lenPiId = 0;

                // Reserves iTotal record ids. It returns the first number and fills the prefix and
                // the digit width, which are reused both here in SQL and in the string rebuild
                // after the first commit.
                int rcIdStartId = DBHelper.GetSysId_ns(m_oDba, CESEnum_SysId.SysIdRcId, iTotal, ref rcIdPrefix, ref lenRcId);
                // Example: prefix "R", width 8 and start 101 give the row with ExcelServerId 3 the
                // number 103. That is padded with 8-3=5 zeros to "R00000103".
                s = "update {0} set rcId='{1}'+replicate('0',{2}-len(ExcelServerId+{3}-1))+cast((ExcelServerId+{3}-1) as nvarchar)";
                s = string.Format(s, temptablename, rcIdPrefix, lenRcId, rcIdStartId);
                int wiIdStartId = 0;
                int piIdStartId = 0;
                if (ifUsewf)
                {
                    wiIdStartId = DBHelper.GetSysId_ns(this.m_oDba, CESEnum_SysId.SysIdWiId, iTotal, ref wiIdPrefix, ref lenWiId);
                    piIdStartId = DBHelper.GetSysId_ns(this.m_oDba, CESEnum_SysId.SysIdPiId, iTotal, ref piIdPrefix, ref lenPiId);
                    // Each fragment is formatted right after it is appended, because the earlier
                    // placeholders are already filled. Formatting once at the end would give all
                    // three ids the same four arguments.
                    s += ",{0}='{1}'+replicate('0',{2}-len(ExcelServerId+{3}-1))+cast((ExcelServerId+{3}-1) as nvarchar)";
                    s = string.Format(s, "wiId", wiIdPrefix, lenWiId, wiIdStartId);
                    s += ",{0}='{1}'+replicate('0',{2}-len(ExcelServerId+{3}-1))+cast((ExcelServerId+{3}-1) as nvarchar)";
                    s = string.Format(s, "piId", piIdPrefix, lenPiId, piIdStartId);
                }
                m_oDba.ExecSql(ref s, dsps0);

                //2、获得业务数据的主表,记录数据的流动情况
                ObraVan.cESParams rtps = new ObraVan.cESParams();
                DBHelper.SetCol(ref rtps, "rtId", rtId, ESDataTypes.esdtString, false, null, false, -1);
                // Main rows are matched to temp rows on the pk columns, so each key combination
                // among waiting rows should be unique for every row to get its own rcId.
                // ExcelServerRtId is bound through the ? parameter.
                s = "update a set a.ExcelServerRcId=b.rcId,a.ExcelServerRtId=? from {0} a,{1} b where a.ExcelServerRcId is null and " + swhere;
                s = string.Format(s, t, temptablename);
                m_oDba.ExecSql(ref s, rtps);

                cTmpRepo tmpsv = new cTmpRepo();
                tmpsv.Connect(this.m_oConnState, "", "");
                cTmp tmp = tmpsv.GetOne(rtId, CESEnum_KeyName.esById, false, false);

                int ifLockByExp = 0;
                int ifLockDeleteByExp = 0;
                int ifHidByExp = 0;

                // Each template flag that is true becomes 2 and otherwise stays 0. The values are
                // written as literals into lockInServer, lockDeleteInServer and HidInServer of
                // every new record.
                if (tmp.IfLockByExp)
                {
                    ifLockByExp = 2;
                }
                if (tmp.IfLockDeleteByExp)
                {
                    ifLockDeleteByExp = 2;
                }
                if (tmp.IfHidByExp)
                {
                    ifHidByExp = 2;
                }

                ObraVan.cESParams dsps = new ObraVan.cESParams();
                DBHelper.SetCol(ref dsps, "rtId", rtId, ESDataTypes.esdtString, false, null, false, -1);

                //3、在数据服务器创建数据记录        
                if (fillBySrv)
                {
                    // Creates one ES_RepCase row per temp row whose filler matches a user.
                    // Department and user come from ES_v_User, and state is set to 1.
                    s = "insert into ES_RepCase(rcId,rtId,fillDept,fillDeptName,fillUser,fillUserName,fillDate,[state],lstFiller,lstFillerName,lstFillDate,lockInServer,lockDeleteInServer,HidInServer) select b.rcId,?" +
                        ",u.deptId,u.deptName,u.userId,u.userName,getdate(),1,u.userId,u.userName,getdate()," +
                        ifLockByExp + "," + ifLockDeleteByExp + "," + ifHidByExp +
                        " from {0} b,ES_v_User u where u.userName=b.{1}";
                    s = string.Format(s, temptablename, filler);
                    m_oDba.ExecSql(ref s, dsps);
                }

                // Runs in both modes. Records that still have no ES_RepCase row get the user named
                // by the filler attribute. Without fillBySrv this covers every row. If that name
                // matches no user, those rows get no record.
                s = "insert into ES_RepCase(rcId,rtId,fillDept,fillDeptName,fillUser,fillUserName,fillDate,[state],lstFiller,lstFillerName,lstFillDate,lockInServer,lockDeleteInServer,HidInServer) select b.rcId,?" +
                    ",u.deptId,u.deptName,u.userId,u.userName,getdate(),1,u.userId,u.userName,getdate()," +
                    ifLockByExp + "," + ifLockDeleteByExp + "," + ifHidByExp +
                    " from {0} b,ES_v_User u where u.userName='{1}' and not exists(select 1 from ES_RepCase a where a.rcId=b.rcId)";
                // Single quotes in the user name are doubled so the name stays one SQL string
                // literal.
                s = string.Format(s, temptablename, Pubfunc.getNodeAttr(ele, "filler", "").Replace("'", "''"));
                m_oDba.ExecSql(ref s, dsps);

                XmlElement ele1 = null;
                ESRtTable rt1 = null;
                string txzd1 = "";
                string txzd2 = "";
                XmlElement ele2 = null;
                string cols12 = "";
                string cols12n = "";
                string cols12c = "";
                string cols12cn = "";
                string cols12rn = "";
                string cols12cc = "";
                string cols12rc = "";
                string cols12nr = "";
                string cols12nc = "";


                //4、补主表的Rn和Cn
                for (int i = 0; i < ele.ChildNodes.Count; i++)
                {
                    // Each child element must name a table in rtts and give a jion for every pk
                    // field. swhere is rebuilt as "a.childFk=b.mainPk" terms that link detail rows
                    // to the temp table.
                    ele1 = (XmlElement)ele.ChildNodes.Item(i);
                    rt1 = rtts.Item(Pubfunc.getNodeAttr(ele1, "name", ""));
                    if (rt1 == null)
                    {
                        this.ThrowError("Can not find table defination: " + ele1.OuterXml);
                    }
                    swhere = "";
                    for (int j = 0; j < pki.Length; j++)
                    {
                        txzd1 = pki[j];
                        ele2 = (XmlElement)ele1.SelectSingleNode(string.Format("jion[@pk='{0}']", txzd1));
                        if (ele2 == null)
                        {
                            this.ThrowError(string.Format("Can not find the FK of '{0}' in table '{1}':" + ele1.OuterXml, txzd1, rt1.Name));
                        }
                        txzd2 = ele2.GetAttribute("fk");
                        Pubfunc.f_appItemToList(string.Format("a.{0}=b.{1}", rt1.Fields.Item(txzd2).RealName, rt.Fields.Item(txzd1).RealName), ref swhere, " and ", false);
                    }

                    // In cross-style tables, fields with HeadMark 1 form row headers and fields
                    // with HeadMark 2 form column headers. Each group gets its own column
                    // definitions, insert names, select list and match condition.
                    if (rt1.Style == CESEnum_TabStyle.cross)//2001版行列交汇表格
                    {
                        cols12 = "";
                        cols12n = "";
                        cols12c = "";
                        cols12cn = "";
                        cols12rn = "";
                        cols12cc = "";
                        cols12rc = "";
                        cols12nr = "";
                        cols12nc = "";

                        foreach (ESRtField f1 in rt1.Fields)
                        {
                            //rowHead
                            if (f1.HeadMark == 1)
                            {
                                Pubfunc.f_appItemToList(f1.RealName + ' ' + f1.InnerType, ref cols12, ",", false);
                                Pubfunc.f_appItemToList(f1.RealName, ref cols12n, ",", false);
                                Pubfunc.f_appItemToList(string.Format("a.{0}", f1.RealName), ref cols12rn, ",", false);
                                Pubfunc.f_appItemToList(string.Format("b.{0}=a.{0}", f1.RealName), ref cols12nr, " and ", false);
                            }
                            if (f1.HeadMark == 2)
                            {
                                Pubfunc.f_appItemToList(f1.RealName + ' ' + f1.InnerType, ref cols12c, ",", false);
                                Pubfunc.f_appItemToList(f1.RealName, ref cols12cn, ",", false);
                                Pubfunc.f_appItemToList(string.Format("a.{0}", f1.RealName), ref cols12cc, ",", false);
                                Pubfunc.f_appItemToList(string.Format("b.{0}=a.{0}", f1.RealName), ref cols12nc, " and ", false);
                            }
                        }

                        //生成临时表（表头定义列+行编号列）
                        s = "create table #T{0}_rn(ExcelServerId int identity(1,1) not null,rcId nvarchar(20) collate database_default not null,ExcelServerStep int default 0 not null,{1})";
                        s = string.Format(s, rt1.Id, cols12);
                        m_oDba.ExecSql(ref s, dsps0);

                        s = "create table #T{0}_cn(ExcelServerId int identity(1,1) not null,rcId nvarchar(20) collate database_default not null,ExcelServerStep int default 0 not null,{1})";
                        s = string.Format(s, rt1.Id, cols12c);
                        m_oDba.ExecSql(ref s, dsps0);

                        //为这些临时表插入本allsel中的rcId的那些不重复的行表头
                        s = "insert into #T{0}_rn(rcId,{1}) select distinct b.rcId,{2} from {3} a,{4} b where {5} and a.ExcelServerRcId is null";
                        s = string.Format(s, rt1.Id, cols12n, cols12rn, rt1.RefName, temptablename, swhere);
                        m_oDba.ExecSql(ref s, dsps0);

                        s = "insert into #T{0}_cn(rcId,{1}) select distinct b.rcId,{2} from {3} a,{4} b where {5} and a.ExcelServerRcId is null";
                        s = string.Format(s, rt1.Id, cols12cn, cols12cc, rt1.RefName, temptablename, swhere);
                        m_oDba.ExecSql(ref s, dsps0);

                        //分组后生成行和列的step编号，为插入表格数据生成Rn和Cn
                        s = "update a set a.ExcelServerStep=(select min(b.ExcelServerId-1) from #T{0}_rn b where b.rcId=a.rcId) from #T{0}_rn a";
                        s = string.Format(s, rt1.Id);
                        m_oDba.ExecSql(ref s, dsps0);

                        s = "update a set a.ExcelServerStep=(select min(b.ExcelServerId-1) from #T{0}_cn b where b.rcId=a.rcId) from #T{0}_cn a";
                        s = string.Format(s, rt1.Id);
                        m_oDba.ExecSql(ref s, dsps0);
                    }

                    //3、获得业务数据的主表,记录数据的流动情况
                    s = "update a set a.ExcelServerRcId=b.rcId,a.ExcelServerRtId=? from {0} a,{1} b where " + swhere + " and a.ExcelServerRcId is null";
                    s = string.Format(s, rt1.RefName, temptablename);
                    m_oDba.ExecSql(ref s, dsps);

                    //5、补上rn和cn
                    if (rt1.Style == CESEnum_TabStyle.cross)//2001版行列交汇表格
                    {
                        // ExcelServerRn is set from ExcelServerId minus ExcelServerStep, matched
                        // on rcId and every row-header column. ExcelServerCn is computed the same
                        // way from the column headers.
                        s = "update a set a.ExcelServerRn=b.ExcelServerId-b.ExcelServerStep from {0} a,#T{1}_rn b where a.ExcelServerRcId=b.rcId and {2}";
                        s = string.Format(s, rt1.RefName, rt1.Id, cols12nr);
                        m_oDba.ExecSql(ref s, dsps0);

                        s = "update a set a.ExcelServerCn=b.ExcelServerId-b.ExcelServerStep from {0} a,#T{1}_cn b where a.ExcelServerRcId=b.rcId and {2}";
                        s = string.Format(s, rt1.RefName, rt1.Id, cols12nc);
                        m_oDba.ExecSql(ref s, dsps0);
                    }

                    // Only after a full receive are the detail rows still lacking an rcId deleted.
                    // In paging mode such rows may belong to main rows that later pages will
                    // receive.
                    if (isAll)
                    {
                        s = "delete from {0} where ExcelServerRcId is null";
                        s = string.Format(s, rt1.RefName);
                        m_oDba.ExecSql(ref s, dsps0);
                    }
                }


                if (ifUsewf)
                {
                    // Adds one ES_WorkItem per received record. It uses the workflow id from
                    // wftId, the record's fill user as creator and checkout user, and the current
                    // session id.
                    s = "insert into ES_WorkItem(wiId,rcId,tId,piId,wiType,state,creBy,creByName,creDate,CheckOutBy,CheckOutByName,CheckOutBySesId,state1,isFirst) " +
                        "select a.wiId,a.rcId,{0},a.piId,0,-1,b.fillUser,b.fillUserName,getDate(),b.fillUser,b.fillUserName,'{1}',0,2 from {2} a,ES_RepCase b where a.rcId=b.rcId";
                    s = string.Format(s, wftId, this.m_oConnState.loginInfo.sesId, temptablename);
                    m_oDba.ExecSql(ref s, dsps0);

                    // Each new work item gets an ES_WfCase row for every ES_Workflow row whose
                    // rtId matches the ? parameter.
                    s = "insert into ES_WfCase(piId,pId,initUser) select wi.piId,p.pId,wi.creBy from ES_WorkItem wi,ES_Workflow p,{0} c where wi.wiId=c.wiId and p.rtId=?";
                    s = string.Format(s, temptablename);
                    m_oDba.ExecSql(ref s, dsps);

                    // Puts each new work item on its creator's to-do list.
                    s = "insert into ES_Witodo(wiId,userId) select wi.wiId,wi.creBy from ES_WorkItem wi,{0} b where wi.wiId=b.wiId";
                    s = string.Format(s, temptablename);
                    m_oDba.ExecSql(ref s, dsps0);
                }

                // If the first commit fails, the method returns false and no record ids are
                // reported.
                bool success1 = this.CommitTrans(ref success);
                if (!success1)
                {
                    return false;
                }

                // Rebuilds the reserved ids as strings with the same prefix, width and start used
                // in SQL. Example: prefix "W", width 6 and start 41 give "W000041,W000042". The wi
                // list is only used in the workflow branch.
                string ids = "";
                string idsrc = "";
                for (int i = 0; i < iTotal; i++)
                {
                    if (i > 0)
                    {
                        idsrc = idsrc + ',';
                        ids += ",";
                    }
                    idsrc = idsrc + rcIdPrefix + string.Format("{0:D" + lenRcId + "}", rcIdStartId + i);
                    ids += wiIdPrefix + string.Format("{0:D" + lenWiId + "}", wiIdStartId + i);
                }

                cRcOperators oprs = new cRcOperators();
                // The range query relies on the ids being consecutive and equally padded, so
                // string order matches number order. Each record's filler user and department are
                // stored in oprs under its rcId, where work_gd and work_st pick the acting user
                // per record.
                if (fillBySrv)
                {
                    s = "select rcId,fillUser,fillUserName,fillDept,fillDeptName from ES_RepCase where rcId between '{0}' and '{1}'";
                    string[] arrids = idsrc.Split(',');
                    s = string.Format(s, arrids[0], arrids[arrids.Length - 1]);
                    IESRecordset rsds0 = m_oDba.ExecQuery(s, dsps0);
                    CESType_RcOperator onerec;

                    while (!rsds0.eof)
                    {
                        onerec = new CESType_RcOperator();
                        onerec.RcId = rsds0.get_fieldsText("rcId", "");
                        onerec.opUser.UserId = rsds0.get_fieldsInt("fillUser", 0);
                        onerec.opUser.UserName = rsds0.get_fieldsText("fillUserName", "");
                        onerec.opUser.DeptId = rsds0.get_fieldsInt("fillDept", 0);
                        onerec.opUser.DeptName = rsds0.get_fieldsText("fillDeptName", "");
                        oprs.Add(onerec);

                        rsds0.MoveNext();
                    }
                }

                this.zq(rtId, st.loginInfo.userId, wftId, false);

                // The template and record repositories join this object's transaction before the
                // second phase.
                this.ye = new cTmpRepo();
                this.ye.JoinTrans(this);
                this.yd = this.ye.GetOne_Local(rt.RtId, this.m_sLocalDbKey);

                this.yf = new cRepCaseRepo();
                this.yf.JoinTrans(this);

                if (ifUsewf)
                {
                    // The second transaction runs after the records are committed. A failure here
                    // rolls back only this phase and returns false, while the ES_RepCase rows from
                    // the first phase remain.
                    this.BeginTrans(ref success);
                    if (!string.IsNullOrEmpty(idsrc))
                    {
                        string errIdsInfo = "";
                        try
                        {
                            // wfOption 1 is passed as boldCaseId. ids goes in by ref and comes
                            // back with any work-item ids that the processing adds.
                            this.work_gd(rtId, idsrc, wftId, wfOption == 1, oprs, ref ids, ref ruleNewCaseRcIds, ref errIdsInfo);
                        }
                        catch (Exception innerEx)
                        {
                            #region 在RCSERVER抛出异常时，查询倒现场用户处理倒这个数据，为什么不在RCSERVER统一查询呢？因为打成DLL后，中间多了一层，RLEXCPT中的内容没有传到JS客户端
                            // errIdsInfo holds the rcId being processed when the error arose. The
                            // main row with that rcId is read back and its pk values, aliased to
                            // their field names, are appended to the message so the failing source
                            // row can be identified.
                            List<string> cols1222m1224 = new List<string>();
                            for (int i = 0; i < pki.Length; i++)
                            {
                                field = rt.Fields.Item(pki[i]);
                                if (field != null)
                                {
                                    cols1222m1224.Add(field.RealName + " as " + pki[i]);
                                }
                            }
                            if (cols1222m1224.Count > 0)
                            {
                                s = "select {2} from {0} where ExcelServerRcId='{1}'";
                                s = string.Format(s, rt.RealName, errIdsInfo, string.Join(",", cols1222m1224));
                                IESRecordset rsll0 = m_oDba.ExecQuery(s);
                                if (!rsll0.eof)
                                {
                                    cols1222m1224.Clear();
                                    for (int i = 0; i < rsll0.fieldCount; i++)
                                    {
                                        cols1222m1224.Add(rsll0.get_fieldName(i) + ":" + rsll0.get_fields(i));
                                    }
                                    throw new Exception(innerEx.Message + "[" + string.Join(",", cols1222m1224) + "]");
                                }
                            }
                            // If no pk field or no matching row is found, the original exception
                            // is rethrown unchanged.
                            throw innerEx;
                            #endregion
                        }
                    }

                    // The work-item and record id lists are appended to the caller's outputs only
                    // when the second commit succeeds.
                    success1 = this.CommitTrans(ref success);
                    if (success1)
                    {
                        Pubfunc.f_appItemToList(ids, ref wiIds, ",", false);
                        Pubfunc.f_appItemToList(idsrc, ref rcIds, ",", false);
                    }

                    if (this.xn != 0)
                    {
                        cIMA.SendMsgNotify(this.st, this.xn);
                    }

                    if (this.acg())
                    {
                        this.adm(ids, "");
                    }
                }
                else
                {
                    this.BeginTrans(ref success);
                    // Without a workflow, only record ids are produced, and they are reported only
                    // after a successful commit.
                    this.work_st(rtId, idsrc, oprs, ref ruleNewCaseRcIds);
                    success1 = this.CommitTrans(ref success);
                    if (success1)
                    {
                        Pubfunc.f_appItemToList(idsrc, ref rcIds, ",", false);
                    }
                }
                return success1;
            }
            catch (Exception ee)
            {
                // Any failure in either phase sets the error text and rolls back the transaction
                // that is open at that point.
                this.SetErr("Error in cESM.InitData: " + ee.Message);
                this.RollbackTrans(ref success);
                return false;
            }
            finally
            {
                this.EndTrans(success);
            }
        }

        /// <summary>
        /// 有工作流时处理接收的数据实例
        /// 该方法不开启事务
        /// </summary>
        /// <param name="rtId"></param>        
        /// <param name="rcIds"></param>        
        /// <param name="oprs"></param>        
        /// <param name="wiIds"></param>
        private void work_gd(string rtId, string rcIds, int opType, bool boldCaseId, cRcOperators oprs, ref string wiIds, ref string ruleNewCaseRcIds, ref string p_errRcIds)
        {
            // The tmpdsv, abo, aai, dcd, adv, zv and aam calls run in this fixed order before the
            // loop, using rtId.
            cTmpRepo tmpdsv = new cTmpRepo();
            tmpdsv.Connect(this.m_oConnState, "", "");
            tmpdsv.bbe(this.xf, rtId);

            this.abo();
            this.aai();
            this.xf.dcd();
            this.xe.adv = rtId;
            this.zv();
            this.xi = this.aam(rtId);

            // wiIds and rcIds are paired by position, which holds because initData builds both in
            // the same loop. ids is split before the loop, so ids appended to wiIds inside the
            // loop do not shift the pairing.
            string[] ids = wiIds.Split(',');
            string[] rcids = rcIds.Split(',');
            string id = "";
            string rcid = "";
            int userId = 0;
            cSaveResult oSaveRst = new cSaveResult();
            for (int i = 0; i < rcids.Length; i++)
            {
                rcid = rcids[i];
                id = ids[i];
                // Set before each record is processed, so after an exception it names the record
                // that failed.
                p_errRcIds = rcid;
                // A record listed in oprs is processed as its filler user. Otherwise the user id
                // on the current context is used.
                if (oprs.Count > 0 && oprs.ContainsKey(rcid))
                {
                    userId = oprs.Item(rcid).opUser.UserId;
                }
                else
                {
                    userId = this.xb.UserId;
                }
                this.acv(id, rtId, rcid, id, userId, "", null);

                this.ack(id, rtId, rcid, ref oSaveRst, boldCaseId, id, opType, "", boldCaseId, userId, "", false, false, false, false, false, "", "", false);
                // Appends new work-item ids to wiIds and records to be resaved by rules to
                // ruleNewCaseRcIds.
                Pubfunc.f_appItemToList(oSaveRst.newNormalWiIds, ref wiIds, ",", false);
                Pubfunc.f_appItemToList(oSaveRst.ReSaveRcIds, ref ruleNewCaseRcIds, ",", false);
            }

            this.abr(this.xj);

            if (!boldCaseId)
            {
                // When boldCaseId is false, CommitDataWriterWorkItems is called on the collected
                // wiIds. A false result is turned into an exception carrying ErrInfo.
                if (!this.CommitDataWriterWorkItems(ref wiIds, false, false, null))
                {
                    this.ThrowError(this.ErrInfo);
                }
            }

            BOTable bot = null;
            // For each table returned by aam, cnk supplies a BOTable that is connected and then
            // has Delete(true, 0, -1) called on it.
            foreach (ESRtTable odt in this.xi)
            {
                bot = odt.cnk();
                bot.Connect(this.yc);
                bot.Delete(true, 0, -1);
            }
        }

        /// <summary>
        /// 没有工作流时处理接收的数据实例
        /// 该方法不开启事务
        /// </summary>
        /// <param name="rtId"></param>        
        /// <param name="rcIds"></param>        
        /// <param name="oprs"></param>        
        private void work_st(string rtId, string rcIds, cRcOperators oprs, ref string ruleNewCaseRcIds)
        {
            // Same sequence as work_gd, without work items. The list from aac for this template is
            // passed to acv for every record.
            cTmpRepo tmpsvr = new cTmpRepo();
            tmpsvr.Connect(this.m_oConnState, "", "");
            tmpsvr.bbe(this.xf, rtId);

            this.abo();
            this.aai();
            this.xf.dcd();
            this.xe.adv = rtId;
            this.zv();
            this.xi = this.aam(rtId);
            List<cm> maps = this.aac(rtId, this.xe.adw, false);

            string[] rcids = rcIds.Split(',');
            string rcid = "";
            int userId = 0;
            cSaveResult oSaveRst = new cSaveResult();
            for (int i = 0; i < rcids.Length; i++)
            {
                rcid = rcids[i];
                // As in work_gd, a record listed in oprs is processed as its filler user, and
                // otherwise as the current context's user.
                if (oprs.Count > 0 && oprs.ContainsKey(rcid))
                {
                    userId = oprs.Item(rcid).opUser.UserId;
                }
                else
                {
                    userId = this.xb.UserId;
                }

                this.acv(rcid, rtId, rcid, "", userId, "", maps);

                this.ack(rcid, rtId, rcid, ref oSaveRst, false, "", 0, "", false, userId, "", false, false, false, false, false, "", "", false);
                // Only rule-driven resave ids are collected here, since no work items are
                // produced.
                Pubfunc.f_appItemToList(oSaveRst.ReSaveRcIds, ref ruleNewCaseRcIds, ",", false);
            }

            this.abr(this.xj);

            BOTable bot = null;
            foreach (ESRtTable odt in this.xi)
            {
                bot = odt.cnk();
                bot.Connect(this.yc);
                bot.Delete(true, 0, -1);
            }
        }

        public bool DelTmpData(string rtId, bool writeLog = false, string rtName = "")
        {
            // Removes every data row of template rtId from its tables and their _wi and _bak
            // companions, returns its used auto-number entries to ES_IdDel, and resets the
            // auto-number standards used only by this template. The work runs in one transaction.
            this.ClearErr();
            ESRtTableRepo rtdsvRep = new ESRtTableRepo();
            rtdsvRep.JoinTrans(this);
            ESRtTables rtddsv = rtdsvRep.GetAll(rtId, true, true, false, false);

            // A null table set means the repository failed. Its error text is copied, and the
            // method returns before any transaction starts.
            if (rtddsv == null)
            {
                SetErr(rtdsvRep.ErrInfo);
                return false;
            }

            bool success = false;
            try
            {
                this.BeginTrans(ref success);

                ObraVan.cESParams ps = new cESParams();
                DBHelper.SetCol(ref ps, "rtId", rtId, ESDataTypes.esdtString, false, null, false, -1);

                string s = "";

                //1.删除数据服务器用户表格数据
                foreach (ESRtTable odt in rtddsv)
                {
                    s = "delete from {0} where ExcelServerRtId=?";
                    s = string.Format(s, odt.RefName);
                    this.m_oDba.ExecSql(ref s, ps);

                    // The _wi and _bak tables are cleared only if they exist, so templates without
                    // them do not fail.
                    if (DBHelper.CheckTableExists(this.m_oDba, odt.Name + "_wi"))
                    {
                        s = "delete from [{0}_wi] where ExcelServerRtId=?";
                        s = string.Format(s, odt.Name);
                        this.m_oDba.ExecSql(ref s, ps);
                    }

                    if (DBHelper.CheckTableExists(this.m_oDba, odt.Name + "_bak"))
                    {
                        s = "delete from [{0}_bak] where ExcelServerRtId=?";
                        s = string.Format(s, odt.Name);
                        this.m_oDba.ExecSql(ref s, ps);
                    }

                }

                //2.2 插入回收的自动编号记录表
                s = "insert into ES_IdDel(theId,stdId,prefix,prefix_1,ymd,yy,mm,dd) select theId,stdId,prefix,prefix_1,ymd,yy,mm,dd from ES_IdUsed a where exists(select 1 from ES_RepCase where rcId=a.rcId and rtId=?)";
                this.m_oDba.ExecSql(ref s, ps);
                //2.2 删除自动编号记录表
                s = "delete from ES_IdUsed where rcId in (select rcId from ES_RepCase b where b.rtId=?) ";
                this.m_oDba.ExecSql(ref s, ps);

                //2.3 判断是否恢复自动编号
                IESRecordset rscc = null;
                // Two values, one for each ? in the query. Both are rtId: one selects this
                // template and one excludes other templates.
                ObraVan.cESParams ps0 = new cESParams();
                DBHelper.SetCol(ref ps0, "rtId", rtId, ESDataTypes.esdtString, false, null, false, -1);
                DBHelper.SetCol(ref ps0, "rtId", rtId, ESDataTypes.esdtString, false, null, false, -1);
                // Selects standards of stdType 2 that this template uses and no other template
                // uses, so resetting them cannot affect another template.
                s = "SELECT distinct StdId FROM ES_v_RtfStd "
                    + " where stdType = 2 and rtId = ?"
                    + " and StdId not in ("
                    + " SELECT StdId FROM ES_v_RtfStd where stdType = 2 and rtId <> ?"
                    + ")";
                rscc = this.m_oDba.ExecQuery(s, ps0);
                string stdnms = "";
                while (!rscc.eof)
                {
                    Pubfunc.f_appItemToList(rscc.get_fieldsInt("StdId", 0).ToString(), ref stdnms, ",", false);
                    rscc.MoveNext();
                }
                if (!string.IsNullOrEmpty(stdnms))
                {
                    ESStdAutoIdRepo sasvsch = new ESStdAutoIdRepo();
                    sasvsch.JoinTrans(this);
                    // ResetAutoId receives the standard ids as a comma-separated list. Its failure
                    // ends the method with false and the repository's error text.
                    if (!sasvsch.ResetAutoId(stdnms))
                    {
                        this.SetErr(sasvsch.ErrInfo);
                        return false;
                    }
                }
                //2.4 重置区域数据汇总状态
                cRepCaseRepo rckddvsv = new cRepCaseRepo();
                rckddvsv.JoinTrans(this);
                // Runs inside the same transaction through JoinTrans.
                rckddvsv.qs(rtId);

                // The log entry is written only when writeLog is true, inside the transaction
                // before the commit.
                if (writeLog)
                {
                    DBHelper.LogAction(this.m_oDba, this.m_oConnState, em.gby("R53122", "删除模板数据"), em.gbz(em.gby("R53177", "删除模板 @ 的数据 - @"), new string[] { rtName, em.gby("R53161", "执行完毕") }), rtId, "", "", CESEnum_LogType.UserOperation);
                }

                return this.CommitTrans(ref success);
            }
            catch (Exception ee)
            {
                this.SetErr("Error in cESM.BackWorkItem: " + ee.Message);
                this.RollbackTrans(ref success);
                return false;
            }
            finally
            {
                this.EndTrans(success);
            }
        }

        /// <summary>
        /// 取得报表服务器中的数据实例，是否存在图片或附件记录。
        /// </summary>
        /// <param name="rtId"></param>
        /// <returns></returns>
        public bool GetRcIdsExsitsLinkAndPic(string rtId, ref string rcIds)
        {
            // Returns true and overwrites rcIds with the string returned by ya.bya(rtId). If that
            // call throws, rcIds keeps its previous value, the error is recorded and false is
            // returned.
            try
            {
                this.ClearErr();

                rcIds = this.ya.bya(rtId);
            }
            catch (Exception ee)
            {
                this.SetErr("Error in cESM.GetRcIdsExsitsLinkAndPic: " + ee.Message);
                return false;
            }

            return true;
        }

        #endregion
    }
