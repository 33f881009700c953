/*
 * Builds menu lists from the ES_v_UserMenu view and related work item and template tables,
 * returning them as cMenus collections of CESType_ESMenuItem. Init_ registers the main view and
 * the ES_BannerItem, ES_v_UserAgent and ES_v_DesignerMenu sub-tables with BOSet. GetAllOfDesigner
 * reads through that table layer. The two GetAll overloads and GetWiTree compose SQL text with
 * positional ? markers and read the recordset returned by m_oDba. Parameters are added with
 * DBHelper.SetCol in the order their markers appear in the final SQL, so a new filter must be
 * added in step with its SetCol call. When a query or read fails, these methods record the message
 * with SetErr and return null rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using System.IO;

using ObraVan;
using Newtonsoft.Json;

namespace ESCore3
{
    /// <summary>
    /// Menu repository on top of BOSet; every public method returns a fresh cMenus or null on
    /// error.
    /// </summary>
    public class cMenuRepo : BOSet
    {
        public cMenuRepo()
        {
            // Init_ must run before any MainTable or SubTable access, because GetAllOfDesigner
            // relies on the ES_v_DesignerMenu layout registered there.
            this.Init_();
        }

        /// <summary>
        /// Declares the column layout that BOSet uses for the main view and each sub-table; the
        /// string names given here are the ones later looked up by GetFldValue and SetFilter.
        /// </summary>
        protected override void Init_()
        {
            this.SetMainTable("ES_v_UserMenu");
            this.AddFldInMain("ItmType", ESDataTypes.ftString);
            this.AddFldInMain("UserId", ESDataTypes.ftInteger);
            this.AddFldInMain("ObjId", ESDataTypes.ftInteger);
            this.AddFldInMain("C", ESDataTypes.ftInteger);
            this.AddFldInMain("Name", ESDataTypes.ftString);
            this.AddFldInMain("Menu", ESDataTypes.ftString);
            this.AddFldInMain("MenuPath", ESDataTypes.ftString);
            this.AddFldInMain("Level", ESDataTypes.ftInteger);
            this.AddFldInMain("OrdNum", ESDataTypes.ftInteger);
            this.AddFldInMain("OrdPath", ESDataTypes.ftString);
            this.AddFldInMain("RtNo", ESDataTypes.ftString);
            this.AddFldInMain("ObjType", ESDataTypes.ftInteger);
            this.AddFldInMain("Id", ESDataTypes.ftString);
            this.AddFldInMain("HasGrp", ESDataTypes.ftInteger);
            this.AddFldInMain("R", ESDataTypes.ftInteger);
            this.AddFldInMain("TmpOrdNum", ESDataTypes.ftInteger);
            this.AddFldInMain("BoOrdNum", ESDataTypes.ftInteger);
            
            this.AddSubTable("ES_BannerItem");
            this.AddFldInSub("ES_BannerItem", "BannerId", ESDataTypes.ftInteger);
            this.AddFldInSub("ES_BannerItem", "ObjId", ESDataTypes.ftInteger);
            // Relates ES_BannerItem to the main view through their ObjId columns.
            this.AddFk("ES_BannerItem", "ObjId", "ObjId");
            
            this.AddSubTable("ES_v_UserAgent");
            this.AddFldInSub("ES_v_UserAgent", "RtId", ESDataTypes.ftString);
            this.AddFldInSub("ES_v_UserAgent", "UserId", ESDataTypes.ftInteger);
            this.AddFldInSub("ES_v_UserAgent", "AgentUserId", ESDataTypes.ftInteger);

            // This is the sub-table GetAllOfDesigner filters on UserId, Qry, Rewrite and Map and
            // lists by Level and OrdNum.
            this.AddSubTable("ES_v_DesignerMenu");
            this.AddFldInSub("ES_v_DesignerMenu", "ItmType", ESDataTypes.ftString);
            this.AddFldInSub("ES_v_DesignerMenu", "UserId", ESDataTypes.ftInteger);
            this.AddFldInSub("ES_v_DesignerMenu", "RtId", ESDataTypes.ftString);
            this.AddFldInSub("ES_v_DesignerMenu", "RtName", ESDataTypes.ftString);
            this.AddFldInSub("ES_v_DesignerMenu", "Menu", ESDataTypes.ftString);
            this.AddFldInSub("ES_v_DesignerMenu", "MenuPath", ESDataTypes.ftString);
            this.AddFldInSub("ES_v_DesignerMenu", "Qry", ESDataTypes.ftInteger);
            this.AddFldInSub("ES_v_DesignerMenu", "Rewrite", ESDataTypes.ftInteger); //重写权限
            this.AddFldInSub("ES_v_DesignerMenu", "Map", ESDataTypes.ftInteger);
            this.AddFldInSub("ES_v_DesignerMenu", "Level", ESDataTypes.ftInteger);
            this.AddFldInSub("ES_v_DesignerMenu", "OrdNum", ESDataTypes.ftInteger);
            this.AddFldInSub("ES_v_DesignerMenu", "Path", ESDataTypes.ftString);
        }
       
        /// <summary>
        /// Maps row i of MainTable to a menu item, using the same field-to-property mapping that
        /// GetAllOfDesigner applies to the designer sub-table.
        /// </summary>
        private CESType_ESMenuItem f_convert2ESMenuItem(int i)
        {
            CESType_ESMenuItem ret = new CESType_ESMenuItem();
            ret.ItmType = this.MainTable.GetFldValue<string>("ItmType", i, false);
            ret.Id = this.MainTable.GetFldValue<string>("RtId", i, false);
            ret.Name = this.MainTable.GetFldValue<string>("RtName", i, false);
            ret.Menu = this.MainTable.GetFldValue<string>("Menu", i, false);
            ret.MenuPath = this.MainTable.GetFldValue<string>("MenuPath", i, false);
            ret.Path = this.MainTable.GetFldValue<string>("Path", i, false);
            return ret;
        }

        /// <summary>
        /// Keeps only the comma-separated entries that int.TryParse accepts and joins them back
        /// with commas. For example, "7, 007,abc,-2" gives "7,7,-2": spaces are allowed, leading
        /// zeros are normalised, duplicates stay and non-numbers are dropped. Text with no integer
        /// gives "". The result is spliced straight into IN lists, so only integer text reaches the
        /// SQL.
        /// </summary>
        private static string f_toIntList(string s)
        {
            string ret = "";
            int iVal;
            foreach (string sItem in s.Split(','))
            {
                if (int.TryParse(sItem, out iVal))
                {
                    if (!String.IsNullOrEmpty(ret))
                    {
                        ret += ",";
                    }
                    // iVal.ToString() rewrites each entry in canonical form instead of copying the
                    // original text.
                    ret += iVal.ToString();
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the menu items of one user in menu order. Options narrow the result to a banner,
        /// to entries delegated to an agent, to listed object types, or to objType 1 rows whose C
        /// or R is above zero. When withIcon is set, each object's logo is also extracted to a png
        /// file.
        /// </summary>
        public ESCore3.cMenus GetAll(int userId, int agentId = 0, bool onlyNewTmp = false,int bannerId=0,  String objTypes = "",bool withIcon=false)
        {
            string sSql = "";
            ObraVan.cESParams prms = new ObraVan.cESParams();
            string o_sCols = "";
            string o_sTbls = "";
            string o_sFilter = "";
            
            o_sCols = "a.itmType,a.Id,a.Name,a.Menu,a.menuPath,a.hasGrp,a.objType,a.ObjId,a.MenuIdPath";
            // The logo column is selected only on request, because every row that carries it is
            // written out as a file in the read loop.
            if (withIcon)
            {
                o_sCols += ",LogoImgData";
            }
            o_sTbls = "ES_v_UserMenu a";
            // UserId is the first ? marker, so its SetCol call must come before every other
            // parameter.
            o_sFilter = "a.UserId=?";
            DBHelper.SetCol(ref prms, "userId", userId);
            if (onlyNewTmp)
            {
                // The constants are bound as parameters, and the three SetCol calls follow the
                // marker order objType, c, r.
                o_sFilter += " and a.objType=? and ( a.c> ? or a.r > ?)";
                DBHelper.SetCol(ref prms, "objType", 1);
                DBHelper.SetCol(ref prms, "c", 0);
                DBHelper.SetCol(ref prms, "r", 0);
            }
            if (!String.IsNullOrEmpty(objTypes))
            {
                // Object types are inlined rather than bound, after f_toIntList has reduced them
                // to integer text.
                o_sFilter += " and a.objType in (" + f_toIntList(objTypes) + ")";
            }
            // A banner adds ES_BannerItem as a comma join on objId and selects b.isStart, which
            // the read loop reads only under the same condition.
            if (bannerId != 0)
            {
                o_sCols += ",b.isStart";
                o_sTbls += ",ES_BannerItem b";
                o_sFilter += " and a.objId=b.objId and b.bannerId=?";
                DBHelper.SetCol(ref prms, "bannerId", bannerId);
            }
            if (agentId != 0)
            {
                // With an agent, objType 4 rows always pass. objType 1 or 2 rows pass only if
                // ES_v_UserAgent delegates that Id from the row's user to agentId. Every other
                // object type is excluded.
                o_sFilter += @" and (a.objType=4 or 
    ((a.objType=1 or a.objType=2) and exists(select 1 from ES_v_UserAgent
                           where rtId=a.Id and userId=a.userId
                           and agentUserId=?)))";
                DBHelper.SetCol(ref prms, "agentUserId", agentId);
            }
            // String.Format fills the column, table and filter slots. ORDER BY is appended
            // afterwards, so rows come sorted by ordPath, ordNum, BoOrdNum, objType, TmpOrdNum and
            // rtNo.
            sSql = "select {0} from {1} where {2}";
            sSql = String.Format(sSql, o_sCols, o_sTbls, o_sFilter);
            sSql += @" order by a.ordPath,a.ordNum,a.BoOrdNum,a.objType,a.TmpOrdNum,a.rtNo"; 

            IESRecordset rs = null;
            try
            {
                rs = m_oDba.ExecQuery(sSql, prms);
                // alObjs records the ObjIds whose logo was already extracted, so an object on
                // several menu rows is written once, and its later items keep IconPath unset.
                List<int> alObjs = new List<int>();
                bool blRet = false;
                string sImgObjFile = "";
                // Extracted icons go into this directory, named by ObjId; for example, ObjId 42
                // becomes 42.png.
                string sWkDir= DBHelper.GetKKWkDir(m_oConnState, "");
                CESType_ESMenuItem item = null;
                ESCore3.cMenus ret = new ESCore3.cMenus();
                while (!rs.eof)
                {
                    item = new CESType_ESMenuItem();
                    item.ItmType = rs.get_fieldsText("ItmType","");
                    item.Id = rs.get_fieldsText("Id", "");
                    item.Name = rs.get_fieldsText("Name", "");
                    item.Menu =  rs.get_fieldsText("Menu", "");
                    item.MenuPath = rs.get_fieldsText("MenuPath", "");
                    // Any nonzero HasGrp counts as true, so 2 is true as well as 1.
                    item.HasGrp = (rs.get_fieldsInt("HasGrp",0)==0)?false:true; 
                    item.ObjType = rs.get_fieldsInt("ObjType",0);
                    item.MenuIdPath = rs.get_fieldsText("MenuIdPath", "");
                    // isStart is in the result only when the banner join was added, so it is read
                    // under the same condition.
                    if (bannerId != 0)
                    {
                        item.IsStart = (rs.get_fieldsInt("isStart", 0) == 0)?false:true; 
                    }
                    item.ObjId =  rs.get_fieldsInt("ObjId",0);
                    if (withIcon && !alObjs.Contains(item.ObjId))
                    {
                        blRet = false;
                        sImgObjFile = Pubfunc.FileSpec(sWkDir, item.ObjId.ToString()+".png");
                        // ReadBlobToFile reports through blRet. IconPath is set only when blRet
                        // comes back false, and the ObjId is marked as handled either way.
                        rs.ReadBlobToFile("LogoImgData", sImgObjFile,ref blRet);
                        if (!blRet)
                        {
                            item.IconPath = sImgObjFile;
                        }
                        alObjs.Add(item.ObjId);
                    }
                    ret.Add(item);
                    rs.MoveNext();
                }
                return ret;
            }
            catch (Exception ex)
            {
                // Any exception, including one inside the read loop, discards the partial list;
                // callers must treat null as failure.
                this.SetErr("Error in cMenuRepo.GetAll: " + ex.Message, ObraVan.CESEnum_ErrType.Customed, "");
                return null;
            }
            finally
            {
                // The recordset is disposed on both the success and the error path.
                if (rs != null)
                {
                    rs.Dispose();
                }
            }
        }
        /// <summary>
        /// Returns the items common to a comma-separated list of users, each key once. A row is
        /// kept only when its ObjId occurs in at least as many result rows as userIds has entries.
        /// For "5,9", iUsers is 2: an ObjId seen in rows for both users counts 2 and is kept, while
        /// one seen once is skipped. The count is of rows, not of distinct users.
        /// </summary>
        public ESCore3.cMenus GetAll(string userIds, bool onlyNewTmp = false, String objTypes = "")
        {
            // This counts raw comma-separated entries before f_toIntList filters them, so "5,x"
            // gives 2 even though only user 5 is queried.
            int iUsers = userIds.Split(',').Length;
            string sSql = "";
            ObraVan.cESParams prms = new ObraVan.cESParams();
            string o_sCols = "";
            string o_sTbls = "";
            string o_sFilter = "";

            o_sCols = "a.itmType,a.Id,a.Name,a.Menu,a.menuPath,a.hasGrp,a.objType,a.ObjId,a.MenuIdPath";
            o_sTbls = "ES_v_UserMenu a";
            // User ids are inlined in an IN list, so this overload binds no UserId, and the
            // onlyNewTmp parameters become the first markers.
            o_sFilter = "a.UserId in (" + f_toIntList(userIds) + ")";
            if (onlyNewTmp)
            {
                o_sFilter += " and a.objType=? and ( a.c> ? or a.r > ?)";
                DBHelper.SetCol(ref prms, "objType", 1);
                DBHelper.SetCol(ref prms, "c", 0);
                DBHelper.SetCol(ref prms, "r", 0);
            }
            if (!String.IsNullOrEmpty(objTypes))
            {
                o_sFilter += " and a.objType in (" + f_toIntList(objTypes) + ")";
            }

            sSql = "select {0} from {1} where {2}";
            sSql = String.Format(sSql, o_sCols, o_sTbls, o_sFilter);
            // Compared with the single-user overload, this sort has no BoOrdNum, and there are no
            // banner, agent or icon options.
            sSql += @" order by a.ordPath,a.ordNum,a.objType,a.TmpOrdNum,a.rtNo";
            IESRecordset rs = null;
            try
            {

                // First pass: counts the rows per ObjId across all listed users, with 0 as the
                // fallback ObjId passed to get_fieldsInt.
                Dictionary<int,int> dicObjUsers= new Dictionary<int, int>();
                rs = m_oDba.ExecQuery(sSql, prms);
                int objId;
                while (!rs.eof)
                {
                   objId = rs.get_fieldsInt("ObjId", 0);
                   if (dicObjUsers.ContainsKey(objId))
                   {
                       dicObjUsers[objId] = dicObjUsers[objId] + 1;
                   }
                   else
                   {
                       dicObjUsers.Add(objId, 1);
                   }
                    rs.MoveNext();
                }
                // The second pass rewinds the same recordset, so the recordset must support
                // MoveFirst after reaching eof.
                rs.MoveFirst();
                CESType_ESMenuItem item = null;
                ESCore3.cMenus ret = new ESCore3.cMenus();
                string key;
                while (!rs.eof)
                {
                    objId = rs.get_fieldsInt("ObjId", 0);
                    // The duplicate check keys an M row as "M" plus Id and any other row by Id
                    // alone, so an M row and another row with the same Id text are not treated as
                    // one entry.
                    if (rs.get_fieldsText("ItmType", "") == "M")
                    {
                        key = "M" + rs.get_fieldsText("Id", "");
                    }
                    else
                    {
                        key = rs.get_fieldsText("Id", "");
                    }
                    // Skips rows whose ObjId count is below the user count and rows whose key is
                    // already in ret. Each shared item therefore appears once, at its first
                    // position in the sort order.
                    if (dicObjUsers[objId] < iUsers || ret.ContainsKey(key))
                    {
                        rs.MoveNext();
                        continue;
                    }
                    
                        item = new CESType_ESMenuItem();
                        item.ItmType = rs.get_fieldsText("ItmType", "");
                        item.Id = rs.get_fieldsText("Id", "");
                        item.Name = rs.get_fieldsText("Name", "");
                        item.Menu = rs.get_fieldsText("Menu", "");
                        item.MenuPath = rs.get_fieldsText("MenuPath", "");
                        item.HasGrp = (rs.get_fieldsInt("HasGrp", 0) == 0) ? false : true;
                        item.ObjType = rs.get_fieldsInt("ObjType", 0);
                        item.MenuIdPath = rs.get_fieldsText("MenuIdPath", "");
                        // Items from this overload leave ObjId, IsStart and IconPath unset.
                        ret.Add(item);
                    
                    rs.MoveNext();
                }

                return ret;
            }
            catch (Exception ex)
            {
                this.SetErr("Error in cMenuRepo.GetAll: " + ex.Message, ObraVan.CESEnum_ErrType.Customed, "");
                return null;
            }
            finally
            {
                if (rs != null)
                {
                    rs.Dispose();
                }
            }
        }

        
        /// <summary>
        /// Lists designer menu rows through the ES_v_DesignerMenu sub-table instead of raw SQL. A
        /// userId of 0 takes the rows of every user with UserId above zero, keeps each Id once and
        /// ignores qry, rewrite and map. Any other userId takes only that user's rows, further
        /// limited to Qry, ReWrite or Map equal to 1 for each flag set.
        /// </summary>
        public ESCore3.cMenus GetAllOfDesigner(int userId,bool qry=false, bool rewrite = false,bool map= false)
        {
            this.ClearValuesAndFilter();
            BOTable tbl = this.SubTable("ES_v_DesignerMenu");
            if (userId == 0)
            {
                tbl.SetFilter("UserId",0,">");
            }
            else
            {
                tbl.SetFilter("UserId", userId, "=");
                if (qry)
                {
                    tbl.SetFilter("Qry", 1, "=");
                }
                if (rewrite)
                {
                    tbl.SetFilter("ReWrite", 1, "=");
                }
                if (map)
                {
                    tbl.SetFilter("Map", 1, "=");
                }
            }
            
            // If the list cannot be read, the table's ErrInfo is copied to this object and null is
            // returned.
            if (!tbl.GetList(false, "", "Level,OrdNum"))
            {
                this.SetErr(tbl.ErrInfo);
                return null;
            }
            cMenus ret = new cMenus();
            CESType_ESMenuItem item = null;
            for (int i = 0; i < tbl.RecordNum; i++)
            {
                item = new CESType_ESMenuItem();
                item.ItmType = tbl.GetFldValue<string>("ItmType", i, false);
                item.Id = tbl.GetFldValue<string>("RtId", i, false);
                item.Name = tbl.GetFldValue<string>("RtName", i, false);
                item.Menu = tbl.GetFldValue<string>("Menu", i, false);
                item.MenuPath = tbl.GetFldValue<string>("MenuPath", i, false);
                item.Path = tbl.GetFldValue<string>("Path", i, false);
                // With all users merged, the first row read for each Id is kept and later rows
                // with that Id are dropped.
                if (userId == 0)
                {
                    if (!ret.ContainsKey(item.Id))
                    {
                        ret.Add(item);
                    }
                }
                else{
                    ret.Add(item);
                }
            }
            return ret;
        }

        /// <summary>
        /// 根据办理状态得到树型结构的菜单
        /// </summary>
        /// <param name="userId">用户id</param>
        /// <param name="state">办理状态，0所有，1待办，2办毕，3在办</param>
        /// <returns></returns>
        public ESCore3.cMenus GetWiTree(int userId, CESEnum_wiState state, int agentId=0,int taskId=0,string doneTimeScope="",string rtId="",int bannerId=0)
        {
            // Counts the work items of userId per task and state, then joins those counts to the
            // task, template and BO tables, producing one menu item per task and state pair. The
            // inner derived table comes from an open part (state All or No) and a completed part
            // (state Com or No).
            string sSql = "";
            ObraVan.cESParams prms = new ObraVan.cESParams();
            string sMenu = "";
            string sMenuSql = "";
            // Open part: counts state 0 work items routed to userId through ES_Witodo and sums
            // HaveRead as readcount. An item with state1 = 1 counts only if its task has
            // OtherVisible 1, or has OtherVisible 0 and the user is its ComBy. The count is
            // aliased menuPath and ends up in item.MenuPath.
            if (state==CESEnum_wiState.wiState_All || state==CESEnum_wiState.wiState_No)
            {
                sMenuSql="select a.tId,state,count(*) as menuPath,sum(b.HaveRead) as readcount" +
                      " from ES_Workitem a join ES_Witodo b on a.wiId = b.wiId and b.UserId = ? " +
                      " where a.wiType<=2 and (a.state1<>1 or (a.state1=1 and ((a.ComBy = b.UserId and a.tId in (select tId from ES_WfTask wft where wft.OtherVisible = 0)) or a.tId in (select tId from ES_WfTask wft where wft.OtherVisible = 1))))" +
                      //只显示有明细数据（案件）的表面信息
                      "  and exists (select 1 from ES_RepCase rep where a.rcId=rep.rcId and rep.HidState=0)" +
                      " and a.state=0";
                // b.UserId is the first marker, so userId is bound first; tId follows only when
                // taskId is nonzero.
                DBHelper.SetCol(ref prms, "userId", userId);
                if (taskId != 0)
                {
                    sMenuSql += " and a.tId=?";
                    DBHelper.SetCol(ref prms, "tId", taskId);
                }
                sMenuSql += " group by a.tId,a.state";
                sMenu = sMenuSql; 
            }
            // Completed part: counts state 2 work items with comBy equal to userId, with readcount
            // fixed at 0. For state Com with doneTimeScope "no", a where 1=2 query keeps the same
            // columns but returns no rows.
            if (state == CESEnum_wiState.wiState_Com || state == CESEnum_wiState.wiState_No)
            {
                if (state == CESEnum_wiState.wiState_Com && doneTimeScope == "no")
                {
                    sMenuSql = "select tId,state,count(*) as menuPath,0 as readcount" +
                      " from ES_Workitem a where 1=2 " +
                      " group by a.tId,a.state";
                }
                else
                {
                    sMenuSql = "select tId,state,count(*) as menuPath,0 as readcount" +
                         " from ES_Workitem a where a.wiType<=2" +
                        //只显示有明细数据（案件）的表面信息
                        " and exists (select 1 from ES_RepCase rep where a.rcId=rep.rcId and rep.HidState=0)" +
                        " and a.state=2" +
                        " and a.comBy=?";
                    DBHelper.SetCol(ref prms, "comBy", userId);
                    if (taskId != 0)
                    {
                        sMenuSql += " and a.tId=?";
                        // It is named tId1 so it does not share a name with the open part's tId,
                        // because both are bound in the same prms when state is No.
                        DBHelper.SetCol(ref prms, "tId1", taskId);
                    }
                    string startDate = "";
                    string endDate = "";
                    // doneTimeScope is split at its comma into a start and an end, and both bounds
                    // are inclusive. Text that Convert.ToDateTime cannot parse throws here, before
                    // the try block, so the exception reaches the caller instead of going through
                    // SetErr.
                    if (Pubfunc.SplitStr(doneTimeScope, ",", ref startDate, ref endDate))
                    {
                        sMenuSql += " and a.comDate>=? and a.comDate<=?";
                        DBHelper.SetCol(ref prms, "startDate", Convert.ToDateTime(startDate), ESDataTypes.ftDateTime);
                        DBHelper.SetCol(ref prms, "endDate", Convert.ToDateTime(endDate), ESDataTypes.ftDateTime);
                    }
                    sMenuSql += " group by a.tId,a.state";
                }
                // For state No, this call combines the open and completed parts with a union all
                // separator into the one derived table a.
                Pubfunc.f_appItemToList(sMenuSql,ref sMenu, " union all ",false);
            }
           

            // Each Id is built as rtId, a slash, tId, a dash and state. For example, task 12 in
            // state 0 under template R1 gives "R1/12-0", so the same task appears once per state.
            // itmType carries the tId, Menu carries the state and menuPath carries the count.
            sSql = "select a.tId as itmType ,wft.rtId+'/'+cast(a.tId as nvarchar)+'-'+cast(a.state as nvarchar) as Id" +
                " ,rt.rtName as rtName,wft.tName as [Name] ,a.state as Menu,a.menuPath,rt.hasGrp,a.readCount ,rt.[Path]" +
                " from (" + sMenu + ") a,ES_WfTask wft,ES_v_Tmp rt,ES_BO bo" +
                " where a.tId=wft.tId and wft.delFlag=0 and wft.rtId=rt.rtId and bo.objId = rt.objId";
            // Keeps only templates whose BO appears in the given banner with objType 1.
            if (bannerId != 0)
            {
                sSql += @" and rt.rtId in (select rtId from ES_BannerItem itm,ES_v_BO bo
                   where itm.bannerId=?
                       and itm.objId=bo.objId and bo.objType=1)";
                DBHelper.SetCol(ref prms, "bannerId", bannerId);
            }
            if (!String.IsNullOrEmpty(rtId))
            {
                sSql += @" and rt.rtId=?";
                DBHelper.SetCol(ref prms, "rtId", rtId);
            }
            // Each ? marker takes its own parameter, so userId is bound again as userId1 for the
            // agent check, followed by agentId.
            if (agentId != 0)
            {
                sSql += @" and exists(select 1 from ES_v_UserAgent
            where rtId=rt.rtId 
              and userId=? and agentUserId=?)";
                DBHelper.SetCol(ref prms, "userId1", userId);
                DBHelper.SetCol(ref prms, "agentId", agentId);
            }
            // Sorting by state first keeps all counts of one state together, and within a state
            // follows the template menu order.
            sSql += " order by a.state, rt.ordPath, rt.ordNum, bo.BoOrdNum, rt.RtNo, wft.tName";
            IESRecordset rs = null;
            try
            {
                rs = m_oDba.ExecQuery(sSql, prms);
                CESType_ESMenuItem item = null;
                ESCore3.cMenus ret = new ESCore3.cMenus();
                while (!rs.eof)
                {
                    item = new CESType_ESMenuItem();
                    // ItmType, Menu and MenuPath hold numeric columns (tId, state and count), so
                    // they are read raw and turned into text with ToString.
                    item.ItmType = rs.get_fields("ItmType", System.Reflection.Missing.Value).ToString();
                    item.Id = rs.get_fieldsText("Id", "");
                    item.Name = rs.get_fieldsText("Name", "");
                    item.Menu = rs.get_fields("Menu", System.Reflection.Missing.Value).ToString();
                    item.MenuPath = rs.get_fields("MenuPath", System.Reflection.Missing.Value).ToString();
                    item.HasGrp = (rs.get_fieldsInt("HasGrp", 0) == 0) ? false : true;
                    // Here Path receives the template name and MenuIdPath receives the template's
                    // Path column, unlike GetAll, where MenuIdPath comes from the view.
                    item.Path = rs.get_fieldsText("RtName", "");
                    item.ReadCount = rs.get_fieldsInt("ReadCount", 0);
                    item.MenuIdPath = rs.get_fieldsText("Path", "");
                    ret.Add(item);
                    rs.MoveNext();
                }
                return ret;
            }
            catch (Exception ex)
            {
                this.SetErr("Error in cMenuRepo.GetWiTree: " + ex.Message, ObraVan.CESEnum_ErrType.Customed, "");
                return null;
            }
            finally
            {
                if (rs != null)
                {
                    rs.Dispose();
                }
            }
        }
    }
}
