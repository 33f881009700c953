/*
 * Maps ESNotice objects onto the ES_Notice table, with the ES_RepCase case table added as a sub
 * table so a case's notice state can change in the same transaction as its notices. ReadNotice and
 * WriteNotice copy between row values and objects. Each write method clears state, opens a
 * transaction, writes, and then commits or rolls back. One bBeganTrans flag carries through the
 * whole method and reaches EndTrans on every exit. SetNoticeState steps a case's NoticeState and
 * then issues or withdraws its notice, while GetAll lists notices scoped to the caller's appId or
 * Db.
 */
using System;
using System.Linq;
using ObraVan;
using ESCore.Entity;
namespace ESCore.Controllers
{
	public class ESNoticeRepo : BOSet
	{
		protected override void Init_()
		{
			// Columns are addressed by these names in every read and write below; the three
			// ES_RepCase fields are the ones Delete and SetNoticeState read or update.
			SetMainTable("ES_Notice","ES_v_Notice","","","","ESSystem");
            AddFldInMain("Id", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), justManEdit: true,maxLength:20);
            AddFldInMain("AppId", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("RcId", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), maxLength: 20);
            AddFldInMain("RtId", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), maxLength: 20);
            AddFldInMain("Title", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), maxLength: 200);
            AddFldInMain("Content", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), maxLength: 2000);
            AddFldInMain("NoticeType", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("ValidDays", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("CreTime", ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("Db", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true);

            AddSubTable("ES_RepCase");
            AddFldInSub("ES_RepCase", "RcId", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_RepCase", "NoticeState", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, false, "", true);
            AddFldInSub("ES_RepCase", "SetNStateInServer", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, false, "", true);
		}
		/// <summary>
		/// Builds an ESNotice from one row of the last read, with ExistsInDB set and OrigId equal
		/// to Id, so the result can go straight to Update; the ValidDays column lands in
		/// ValidDates.
		/// </summary>
		ESNotice ReadNotice( int row = 0)
		{
			ESNotice bo = new ESNotice();
			bo.ExistsInDB = true;
			bo.Id = MainTable.GetFldValue<string>("Id", row);
			bo.OrigId = bo.Id;
            bo.AppId = MainTable.GetFldValue<int>("AppId", row);
            bo.RcId = MainTable.GetFldValue<string>("rcId", row);
            bo.RtId= MainTable.GetFldValue<string>("RtId", row);
            bo.Title= MainTable.GetFldValue<string>("Title", row);
            bo.Content= MainTable.GetFldValue<string>("Content", row);
            bo.NoticeType = (CESEnum_NoticeType)MainTable.GetFldValue<int>("noticeType", row); 
            bo.ValidDates= MainTable.GetFldValue<int>("validDays", row);
            bo.CreTime= MainTable.GetFldValue<DateTime>("CreTime", row);
            bo.DB= MainTable.GetFldValue<string>("Db", row);
			return bo;
		}
		void WriteNotice(ESNotice x)
		{
			// Earlier values are cleared first so the Add or Update that follows writes only this
			// notice, in row 0; Id carries OrigId as its original value, the key a later Update
			// uses.
			ClearValues();
			int row = 0;
            MainTable.SetFldValue("Id", x.Id, bInitOrigVal: true, origVal: x.OrigId);
            MainTable.SetFldValue("AppId", x.AppId, row, notClear: true);
            MainTable.SetFldValue("rcId", x.RcId,row,notClear: true);
            MainTable.SetFldValue("RtId", x.RtId, row, notClear: true);
            MainTable.SetFldValue("Title", x.Title, row, notClear: true);
            MainTable.SetFldValue("Content", x.Content, row, notClear: true);
            MainTable.SetFldValue("noticeType", (int)x.NoticeType, row, notClear: true);
            MainTable.SetFldValue("validDays", x.ValidDates, row, notClear: true);
            // A stored notice keeps its CreTime; a new one gets the current time, so a CreTime set
            // by the caller before Add is not written.
            if (x.ExistsInDB)
            {
                MainTable.SetFldValue("CreTime", x.CreTime, row, notClear: true);
            }
            else
            {
                MainTable.SetFldValueCurrentTime("CreTime");
            }
        }
        public ESNoticeRepo() { Init_(); }
        public bool Add(ref ESNotice x)
		{
			// Any Id the caller set is replaced by a new SysIdNotice id, and AppId by the caller's
			// login appId; x is updated in place through ref.
			x.Id = DBHelper.GetSysId_s(m_oDba,CESEnum_SysId.SysIdNotice);
			x.AppId = m_oConnState.loginInfo.appId;
			WriteNotice(x);
			bool bBeganTrans = false;
			try
			{
				BeginTrans(ref bBeganTrans);
				if (!Add()) 
				{ return false; }
                LogAction(41600, GetErrMsg(41601, x.Title), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, "", "", "", false, "");
                bool ret = CommitTrans(ref bBeganTrans);
                // Only a committed insert marks x stored (ExistsInDB true, OrigId = Id); on
                // failure x stays new, and error 41602 holds any exception message.
                if (ret) { x.__n517a53d11601961337305597(); }
                return ret;
            }
            catch (Exception ex)
            {
                SetErr(41602, ex.Message);
                RollbackTrans(ref bBeganTrans);
                return false;
            }
            finally
            {
                EndTrans(bBeganTrans);
            }
        }
		public bool Update(ref ESNotice x)
		{
			// Writes under the caller's appId and finds the row through OrigId; logs 41603 on
			// success and sets error 41605 on an exception.
			x.AppId = m_oConnState.loginInfo.appId;
			WriteNotice(x);
			bool bBeganTrans=false;
			try
			{
				BeginTrans(ref bBeganTrans);
				if (!Update()) { return false; }
				LogAction(41603,GetErrMsg(41604,x.Title),CESEnum_AppNo.ExcelClient,CESEnum_LogType.UserOperation,"","","",false,"");
				bool ret=CommitTrans(ref bBeganTrans);
                if (ret) { x.__n517a53d11601961337305597(); }
                return ret;
			}
			catch(Exception ex)
			{
				SetErr(41605,ex.Message);
				RollbackTrans(ref bBeganTrans);
				return false;
			}
			finally
			{
				EndTrans(bBeganTrans);
			}
		}
        //noticeType 0:仅删除公告 1删除关联工单的所有公告
		public bool Delete(string ids="",int noticeType=0)
		{
			// With noticeType 0 or below, ids lists notice ids; above 0 it lists case ids and all
			// their notices are deleted. With ids empty no filter is set before the delete and the
			// ES_RepCase update is skipped.
			ClearValuesAndFilter();
			if (!String.IsNullOrEmpty(ids))
            {
                if (noticeType <= 0)
                {
                    MainTable.SetFilterIn("Id", ids);
                }
                else
                {
                    MainTable.SetFilterIn("RcId", ids);
                }
			}
			bool bBeganTrans=false;
			try
			{
				BeginTrans(ref bBeganTrans);
				if (!MainTable.Delete())
				{ ThrowError(MainTable.ErrInfo); }
                // Deleting by case also sets those cases to NoticeState 4 with SetNStateInServer
                // 0, which SetNoticeState later maps to 2 and reissues. A negative noticeType
                // filters notices by Id above yet still runs this update with ids as case ids.
                if(noticeType != 0 && !string.IsNullOrEmpty(ids))
                {
                    BOTable subTable = SubTable("ES_RepCase");
                    subTable.SetFilterIn("RcId", ids);
                    subTable.SetFldValue("NoticeState", 4);
                    subTable.SetFldValue("SetNStateInServer", 0);
                    if(!subTable.UpdateByFilter("NoticeState,SetNStateInServer", -1))
                    {
                        ThrowError(subTable.ErrInfo);
                    }
                }
				LogAction(41606,GetErrMsg(41607,ids),CESEnum_AppNo.ExcelClient,CESEnum_LogType.UserOperation,"","","",false,"");
				return CommitTrans(ref bBeganTrans);
			}
			catch(Exception ex)
			{
				SetErr(41608,ex.Message);
				RollbackTrans(ref bBeganTrans);
				return false;
			}
			finally
			{
				EndTrans(bBeganTrans);
			}
		}
		public ESNotice GetOne(string id)
		{
			ClearValuesAndFilter();
            // Looks up by Id alone, without the appId or Db scope of GetAll; null means a failed
            // read or, with a custom error naming the id, no matching row.
            MainTable.SetFilter("Id", id, "=");
            if (!MainTable.GetOne())
			{
				SetErr(MainTable.ErrInfo);
				return null;
			}
			if(MainTable.RecordNum == 0) 
			{
                SetErr(string.Format("Notice with id of [{0} does not exist.", id),CESEnum_ErrType.Customed);
                return null;
			}
			ESNotice bo=ReadNotice(0);
            return bo;
		}
        public bool MarkExpire(string ids)
        {
            // An empty list returns true with nothing changed. Otherwise each listed notice gets
            // ValidDays -1, the value GetAll with y<0 selects and y>0 excludes.
            if (string.IsNullOrEmpty(ids)) return true;
            ClearValuesAndFilter();
            bool bBeganTrans =false;
            try
            {
                BeginTrans(ref bBeganTrans);
                MainTable.SetFilterIn("Id", ids);
                MainTable.SetFldValue("ValidDays", -1);
                if(!MainTable.UpdateByFilter("ValidDays", -1))
                {
                    ThrowError(MainTable.ErrInfo);
                }
                var ret = CommitTrans(ref bBeganTrans);
                return ret;
            }
            catch(Exception ex)
            {
                SetErr(41612, ex.Message);
                RollbackTrans(ref bBeganTrans);
                return false;
            }
            finally { EndTrans(bBeganTrans); }
        }
        /// <summary>
        /// 根据工单状态设置工单公告状态
        /// </summary>
        /// <param name="noticeState">目标公告状态 -1表示根据工单中的状态自动取状态</param>
        /// <returns></returns>
        public bool SetNoticeState(string rcId, int noticeState = -1, int days = 0)
        {
            // The sub table is shared with Delete, so its values and filter are cleared first.
            // With noticeState -1 the current state is read from the case row, and a missing case
            // sets error 24300 before any transaction starts.
            BOTable subTable = SubTable("ES_RepCase");
            subTable.ClearValuesAndFilter();
            if (noticeState == -1)
            {
                subTable.SetFilter("RcId", rcId);
                if (!subTable.GetOne())
                {
                    SetErr(subTable.ErrInfo);
                    return false;
                }
                if (subTable.RecordNum == 0)
                {
                    SetErr(24300, rcId);
                    return false;
                }
                noticeState = subTable.GetFldValue<int>("NoticeState");
            }
            int iToState = 0;
            // Steps the state 0→2, 1→3, 2→4, 3→1, 4→2; any other value leaves iToState 0, which is
            // written as is with no notice issued or withdrawn. Example: a case at state 1 moves
            // to 3, so its notices for this app are deleted below.
            switch (noticeState)
            {
                case 0:
                    iToState = 2;
                    break;
                case 1:
                    iToState = 3;
                    break;
                case 2:
                    iToState = 4;
                    break;
                case 3:
                    iToState = 1;
                    break;
                case 4:
                    iToState = 2;
                    break;
            }
            bool bBeganTrans = false;
            try
            {
                BeginTrans(ref bBeganTrans);
                subTable.SetFilter("RcId", rcId);
                subTable.SetFldValue("NoticeState", iToState);
                subTable.SetFldValue("SetNStateInServer", 0);
                if (!subTable.UpdateByFilter("NoticeState,SetNStateInServer", -1))
                {
                    SetErr(subTable.ErrInfo);
                    return false;
                }
                //执行工单中公告的下发和撤回动作
                if (iToState == 1 || iToState == 2)
                {
                    //下发公告
                    var sql = "";
                    // States 1 and 2 issue one notice built from the case row. Id and RcId take
                    // rcId, Title and Content take rcDesc, noticeType and validDays are both 1,
                    // CreTime gets the database's current time and AppId the caller's. The not
                    // exists clause skips the insert when this app already has a notice for the
                    // case, and rcId is bound as the ? parameter.
                    sql = "insert into {0}(";
                    sql += " Id,Title,Content,noticeType,RcId,RtId,validDays,CreTime,AppId)";
                    sql += " select rcId as Id,rcDesc as Title, rcDesc as Content,{1} as noticeType,";
                    sql += " rcId as RcId,rep.rtId as RtId,{1} as validDays,";
                    sql += " {2} as CreateTime, {3} as AppId ";
                    sql += " from ES_RepCase as rep";
                    sql += " where rep.rcId=?";
                    sql += " and not exists(select 1 from {0} n where n.RcId=rep.RcId and n.appId = {3}) ";
                    sql = string.Format(sql, this.MainTable.TableSpec, 1, SqlHelper.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime, m_oConnState.dbmsType), m_oConnState.loginInfo.appId);
                    ObraVan.cESParams m_params = new ObraVan.cESParams();
                    DBHelper.SetCol(ref m_params,"rcId", rcId);
                    m_oDba.ExecSql(ref sql, m_params);
                }
                else if (iToState == 3 || iToState == 4)
                {
                    //撤回公告 
                    MainTable.ClearValuesAndFilter();
                    // States 3 and 4 withdraw every notice with this RcId under the caller's
                    // AppId.
                    MainTable.SetFilter("RcId", rcId);
                    MainTable.SetFilter("AppId", m_oConnState.loginInfo.appId);
                    if(!MainTable.Delete())
                    {
                        ThrowError(MainTable.ErrInfo);
                    }
                }
                return CommitTrans(ref bBeganTrans);
            }
            catch (Exception ex)
            {
                SetErr("Error in ESNotice.setNoticeState: " + ex.Message, CESEnum_ErrType.Customed);
                RollbackTrans(ref bBeganTrans);
                return false;
            }
            finally { EndTrans(bBeganTrans); }
        }
        /// <summary>
        /// 获取公告列表
        /// </summary>
        /// <param name="y">y =0 返回全部公告，&gt;0 返回未过期公告，&lt;0 返回已过期公告</param>
        /// <returns></returns>
        public ESNoticeList GetAll(int y =0,int noticeType=-1,string rtId="")
        {
            ClearValuesAndFilter();
            // Scoped to the caller's appId, or to Db when the login has appId 0.
            if(m_oConnState.loginInfo.appId != 0)
            {
                MainTable.SetFilter("AppId", m_oConnState.loginInfo.appId);
            }
            else
			{
                MainTable.SetFilter("Db", m_oConnState.db);
            }
            // noticeType 0 matches type 0 only; any other value matches types at or above it, so
            // the default -1 lets every type from -1 up through.
            MainTable.SetFilter("noticeType", noticeType,noticeType == 0?"=" : ">=");
            if(y != 0)
            { 
                // y>0 keeps ValidDays above -1, y<0 keeps ValidDays equal to -1, the mark
                // MarkExpire writes; y of 0 applies no validity filter.
                MainTable.SetFilter("validDays", -1,y>0?">":"=");
            }
            if(!string.IsNullOrEmpty(rtId))
            {
                MainTable.SetFilter("RtId", rtId);
            }
            if(!MainTable.GetList())
            {
                // A failed read returns null with the table's error; a read with no rows gives an
                // empty list.
                SetErr(MainTable.ErrInfo);
                return null;
            }
            var lts = new ESNoticeList();
            ESNotice obj = null;
   
            for (int i =0;i<MainTable.RecordNum;i++)
            {
                obj = ReadNotice(i);
                lts.Add(obj);
            }
            return lts;
		}
	}
}
