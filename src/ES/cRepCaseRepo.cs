/*
 * Maps one ES_RepCase row and its child tables onto a BOSet, converts rows to and from cRepCase
 * objects, and builds record-level operations on top. Those operations create, update and delete
 * records, track who has a record open and its lock flags, copy format rows between ES_CaseFormat
 * and a local database, and log and limit printing. Init_ declares the whole schema once, from the
 * constructor. Most methods then clear the MainTable or SubTable buffers, set filters, and call
 * one table operation, reporting failure through SetErr (false or null) or ThrowError (exception).
 * get_rcd_ and set_rcd_ are the only code that moves values between a row index and a cRepCase.
 * They are used by the read paths (CheckState, GetOne) and the write paths (case_newRc_,
 * case_newRc_s, case_updateRc_).
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using System.Reflection;
using ObraVan;
namespace ES
{//ES_RepCase
	/// <summary>
	/// Schema and data access for ES_RepCase records. An instance keeps row buffers between calls,
	/// so methods reset values and filters before reusing MainTable or a SubTable.
	/// </summary>
	public class cRepCaseRepo:BOSet
	{
		/// <summary>
		/// Supplies the local "case_format" table that case_getFormat2Local_ and
		/// case_getFormatFromLocal_ read and write through m_oDba2Local.
		/// </summary>
		LocalDB oLocalDB = new LocalDB();

		/// <summary>
		/// Init_ must run before any method touches MainTable or SubTable, because the fields, sub
		/// tables and keys it declares are what later filters and updates refer to.
		/// </summary>
		public cRepCaseRepo()
		{
			Init_();
		}
		
		#region override
		/// <summary>
		/// Declares the main table fields, then each sub table, its fields and its AddFk link.
		/// Fields are added as name, type, display name, an empty string and a width, and a
		/// trailing true on some fields such as RcId. The sub tables that cascade from RcId are
		/// ES_CasePic, ES_CaseLink, ES_CaseFormat, ES_CasePrtLog, ES_RcAdd, ES_DMDOC_RC,
		/// ES_Location and ES_WorkItem.
		/// </summary>
		protected override void Init_()
		{
			SetMainTable("ES_RepCase");
			//rcd
			AddFldInMain("RcId", ESDataTypes.eChar,GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
			
			AddFldInMain("RtId", ESDataTypes.eChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
			AddFldInMain("FillDept", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
			AddFldInMain("FillDeptName", ESDataTypes.eChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",    200);
			AddFldInMain("FillUser", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
			AddFldInMain("FillUserName", ESDataTypes.eChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",    50);
			AddFldInMain("FillDate", ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
			// The 2000 width here is the limit that set_rcd_ enforces by cutting Desc before
			// writing RcDesc.
			AddFldInMain("RcDesc", ESDataTypes.eChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",    2000);
			AddFldInMain("State", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
			//rcd
			AddFldInMain("LstFiller", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
			AddFldInMain("LstFillerName", ESDataTypes.eChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",    50);
			AddFldInMain("LstFillDate", ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
			AddFldInMain("BackUpdate", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
			//osd
			AddFldInMain("OpenState", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
			AddFldInMain("OpenBy", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
			AddFldInMain("OpenByName", ESDataTypes.eChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",    50);
			AddFldInMain("OpenBySesId", ESDataTypes.eChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",    20);
			//lock
			AddFldInMain("LockState", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
			AddFldInMain("LockInServer", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
			AddFldInMain("NoticeState", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
			AddFldInMain("SetNStateInServer", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");

			//agent
			//rcd
			AddFldInMain("ReplacerId_Fill", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
			AddFldInMain("ReplacerName_Fill", ESDataTypes.eChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",    50);
			AddFldInMain("ReplacerId_LstFill", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
			AddFldInMain("ReplacerName_LstFill", ESDataTypes.eChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",    50);
			//time check stamp
			AddFldInMain("PrintTime", ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");

			AddFldInMain("WiId", ESDataTypes.eChar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",    20);

			AddFldInMain("CommitByDataWriter", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
			AddFldInMain("LockDeleteState", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
			AddFldInMain("LockDeleteInServer", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");

            // Written from rcd.Filler.OpenId in set_rcd_. ExistsRcByOpenId matches it against the
            // login's openId.
            AddFldInMain("OpenId", ESDataTypes.eChar, "", "");
			AddFldInMain("HidState", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
			AddFldInMain("HidInServer", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");

			// From here on, each AddSubTable is followed by its fields. AddFk then links a main
			// table field (second argument) to a sub table field (third argument) with the given
			// delete action.
			AddSubTable("ES_CasePic","","","",false,Enum_SaveAction.none,Enum_RelaType.One2Many);
			AddFldInSub("ES_CasePic","PicNo",eChar,"","",50,true);
			AddFldInSub("ES_CasePic","RcId",eChar,"","",20,true);
			AddFldInSub("ES_CasePic","Img",eBlob);
			AddFldInSub("ES_CasePic","FileType",eChar,"","",20);
			AddFldInSub("ES_CasePic","RtfId",eInteger);
			AddFldInSub("ES_CasePic","Sh",eInteger);
			AddFldInSub("ES_CasePic","R",eInteger);
			AddFldInSub("ES_CasePic","C",eInteger);
			AddFldInSub("ES_CasePic","IsNew",eInteger);
			AddFldInSub("ES_CasePic","Rng",eChar,"","",20);
			AddFldInSub("ES_CasePic","SaveInto",eInteger);
			AddFldInSub("ES_CasePic","NfsFolderId",eInteger);
			AddFldInSub("ES_CasePic","NfsFolder",eChar,"","",256);
			AddFldInSub("ES_CasePic","RelaFolder",eChar,"","",100);
			AddFldInSub("ES_CasePic","PhyFilename",eChar,"","",256);
			AddFldInSub("ES_CasePic","HaveThumbnail",eInteger);
			AddFldInSub("ES_CasePic","ThumbnailName",eChar,"","",100);
			AddFldInSub("ES_CasePic","Thumbnail",eBlob);
			// Cascade from the main RcId to ES_CasePic.RcId. case_deletePic_ still deletes
			// pictures directly by RcId and RtfId.
			AddFk("ES_CasePic","RcId","RcId",Enum_DelAction.cascade);

			AddSubTable("ES_CaseLink","","","",false,Enum_SaveAction.none,Enum_RelaType.One2Many);
			AddFldInSub("ES_CaseLink","LinkNo",eChar,"","",20,true);
			AddFldInSub("ES_CaseLink","RcId",eChar,"","",20,true);
			AddFldInSub("ES_CaseLink","Data",eBlob);
			AddFldInSub("ES_CaseLink","FileType",eChar,"","",20);
			AddFldInSub("ES_CaseLink","RtfId",eInteger);
			AddFldInSub("ES_CaseLink","Sh",eInteger);
			AddFldInSub("ES_CaseLink","R",eInteger);
			AddFldInSub("ES_CaseLink","C",eInteger);
			AddFldInSub("ES_CaseLink","IsNew",eInteger);
			AddFldInSub("ES_CaseLink","Display",eChar,"","",256);
			AddFldInSub("ES_CaseLink","Filename",eChar,"","",256);
			AddFldInSub("ES_CaseLink","Rng",eChar,"","",20);
			AddFldInSub("ES_CaseLink","SaveInto",eInteger);
			AddFldInSub("ES_CaseLink","NfsFolderId",eInteger);
			AddFldInSub("ES_CaseLink","NfsFolder",eChar,"","",256);
			AddFldInSub("ES_CaseLink","RelaFolder",eChar,"","",100);
			AddFldInSub("ES_CaseLink","PhyFilename",eChar,"","",256);
			AddFk("ES_CaseLink","RcId","RcId",Enum_DelAction.cascade);

			AddSubTable("ES_CaseFormat","","","",false,Enum_SaveAction.none,Enum_RelaType.One2Many);
			AddFldInSub("ES_CaseFormat","RcId",eChar,"","",20,true);
			AddFldInSub("ES_CaseFormat","RtfId",eInteger,"","",0,true);
			AddFldInSub("ES_CaseFormat","R",eInteger,"","",0,true);
			AddFldInSub("ES_CaseFormat","C",eInteger,"","",0,true);
			AddFldInSub("ES_CaseFormat","Sh",eInteger);
			AddFldInSub("ES_CaseFormat","Data",eChar);
			AddFldInSub("ES_CaseFormat","UpdTime",eDateTime);
			AddFk("ES_CaseFormat","RcId","RcId",Enum_DelAction.cascade);

			// Declared with the view ES_v_CasePrtLog. GetPrintLog reads UserName, Client and TName
			// from it, and those three fields are the ones passed a trailing true after
			// CESEnum_SysId.none.
			AddSubTable("ES_CasePrtLog", "ES_v_CasePrtLog");
			AddFldInSub("ES_CasePrtLog","RcId",eChar,"","",20);
			AddFldInSub("ES_CasePrtLog","PrtTime",eDateTime,GetDisplayName(24303),"",0);
			AddFldInSub("ES_CasePrtLog","PrtUId",eInteger);
			AddFldInSub("ES_CasePrtLog","Computer",eChar,"","",50);
			AddFldInSub("ES_CasePrtLog","Ip",eChar,"","",50);
			AddFldInSub("ES_CasePrtLog","TId",eInteger);
			AddFldInSub("ES_CasePrtLog","WiId",eChar,"","",20);
			AddFldInSub("ES_CasePrtLog","TName",eChar,"","",0,false,CESEnum_SysId.none,true);
			// setPrintTime fills PrtId from DBHelper.GetSysId with SysIdPrintLog. DelPrintLog
			// deletes rows by a csv list of these ids.
			AddFldInSub("ES_CasePrtLog","PrtId",eInteger,"","",0,true);

			AddFldInSub("ES_CasePrtLog","UserName",eChar,GetDisplayName(24304),"",0,false,CESEnum_SysId.none,true);
			AddFldInSub("ES_CasePrtLog","Client",eChar,GetDisplayName(24305),"",0,false,CESEnum_SysId.none,true);
			AddSubTable("ES_CasePrtLog", "ES_v_CasePrtLog");
			AddFldInSub("ES_CasePrtLog","RcId",eChar,"","",20,true);
			AddFldInSub("ES_CasePrtLog","PrtTime",eDateTime,GetDisplayName(24303),"",0,true);
			AddFldInSub("ES_CasePrtLog","PrtUId",eInteger);
			AddFldInSub("ES_CasePrtLog","Computer",eChar,"","",50);
			AddFldInSub("ES_CasePrtLog","Ip",eChar,"","",50);
			AddFldInSub("ES_CasePrtLog","UserName",eChar,GetDisplayName(24304),"",0,false,CESEnum_SysId.none,true);
			AddFldInSub("ES_CasePrtLog","Client",eChar,GetDisplayName(24305),"",0,false,CESEnum_SysId.none,true);
			AddFk("ES_CasePrtLog","RcId","RcId",Enum_DelAction.cascade);

			AddSubTable("ES_RcAdd","","","",false,Enum_SaveAction.none,Enum_RelaType.One2Many);
			AddFldInSub("ES_RcAdd","RcId",eChar,"","",20,true);
			AddFldInSub("ES_RcAdd","XlsFile",eBlob);
			AddFldInSub("ES_RcAdd","FileType",eChar,"","",20);
			AddFldInSub("ES_RcAdd","SaveInto",eInteger);
			AddFldInSub("ES_RcAdd","NfsFolderId",eInteger);
			AddFldInSub("ES_RcAdd","NfsFolder",eChar,"","",256);
			AddFldInSub("ES_RcAdd","RelaFolder",eChar,"","",100);
			AddFldInSub("ES_RcAdd","PhyFileName",eChar,"","",100);
			AddFk("ES_RcAdd","RcId","RcId",Enum_DelAction.cascade);
			
			AddSubTable("ES_DMDOC_RC", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many);
			AddFldInSub("ES_DMDOC_RC", "RC_ID", eChar, "", "", 20, true);
			AddFldInSub("ES_DMDOC_RC", "DOC_ID", eInteger, "", "", 0, true);
			AddFldInSub("ES_DMDOC_RC", "CAXFORM", eInteger);
			AddFldInSub("ES_DMDOC_RC", "REVISION", eInteger);
			AddFldInSub("ES_DMDOC_RC", "RT_ID", eChar, "", "", 20);
			// Here the sub column is named RC_ID, so the main RcId is joined to RC_ID rather than
			// to a column of the same name.
			AddFk("ES_DMDOC_RC", "RcId", "RC_ID", Enum_DelAction.cascade);

			// ES_Notice and ES_SesLog are passed "ESSystem", the database HasCheckoutRC names as
			// ESSystem..ES_SesLog. ES_Notice gets no AddFk, so case_deleteRc_ and case_delRcByRT_
			// delete its rows themselves, filtered by RcId or RtId plus the login's AppId.
			AddSubTable("ES_Notice","","","",false,Enum_SaveAction.none,Enum_RelaType.One2Many,"ESSystem");
			AddFldInSub("ES_Notice","AppId",eInteger);
			AddFldInSub("ES_Notice","rcId",eChar,"","",20);
			AddFldInSub("ES_Notice","RtId",eChar,"","",20);

			AddSubTable("ES_SesLog","","","",false,Enum_SaveAction.none,Enum_RelaType.One2Many,"ESSystem");
			AddFldInSub("ES_SesLog","SesId",eChar);
			// Links the main OpenBySesId to ES_SesLog.SesId with no delete action. get_rcd_ scans
			// this sub table to confirm that the session which opened the record is still listed.
			AddFk("ES_SesLog","OpenBySesId","SesId",Enum_DelAction.none);

			//location
			AddSubTable("ES_Location");
			AddFldInSub("ES_Location","ExcelServerRCID",eChar,"","",20,true);
			// The main RcId joins to ExcelServerRCID here, with cascade.
			AddFk("ES_Location","RcId","ExcelServerRCID",Enum_DelAction.cascade);

            //Pending Work Item
            AddSubTable("ES_WorkItem");
            AddFldInSub("ES_WorkItem", "RcId", eChar, "", "", 20);
            AddFldInSub("ES_WorkItem", "TId", eInteger);
            AddFldInSub("ES_WorkItem", "PiId", eChar, "", "", 20);
            AddFk("ES_WorkItem", "RcId", "RcId", Enum_DelAction.cascade);

            //WiLink
            AddSubTable("ES_WiLink");
            AddFldInSub("ES_WiLink", "WiId", eChar, "", "", 20);
            // This five-argument form hangs ES_WiLink off the ES_WorkItem sub table by WiId, not
            // off the main table. The following work item tables use the same form.
            AddFk("ES_WorkItem", "ES_WiLink", "WiId", "WiId", Enum_DelAction.cascade);

            //VirtualWi
            AddSubTable("ES_VirtualWi");
            AddFldInSub("ES_VirtualWi", "WiId", eChar, "", "", 20);
            AddFk("ES_WorkItem", "ES_VirtualWi", "WiId", "WiId", Enum_DelAction.cascade);

            //VWiGroup
            AddSubTable("ES_VWiGroup");
            AddFldInSub("ES_VWiGroup", "SubWiId", eChar, "", "", 20);
            AddFldInSub("ES_VWiGroup", "WiId", eChar, "", "", 20);
            AddFk("ES_WorkItem", "ES_VWiGroup", "WiId", "WiId", Enum_DelAction.cascade);

            //WiTodo
            AddSubTable("ES_WiTodo");
            AddFldInSub("ES_WiTodo", "WiId", eChar, "", "", 20);
            AddFk("ES_WorkItem", "ES_WiTodo", "WiId", "WiId", Enum_DelAction.cascade);

            //WiTodo_Done
            AddSubTable("ES_WiTodo_Done");
            AddFldInSub("ES_WiTodo_Done", "WiId", eChar, "", "", 20);
            AddFk("ES_WorkItem", "ES_WiTodo_Done", "WiId", "WiId", Enum_DelAction.cascade);
		}

		/// <summary>
		/// Left empty. Reading a record goes through get_rcd_ on a chosen row index instead.
		/// </summary>
		protected override void GetBO_()
		{
		}
		/// <summary>
		/// Builds a cRepCase from row index of MainTable, with ExistsInDB set so that a later
		/// set_rcd_ keeps the stored FillDate. Locked and LockedDelete are true only for
		/// LockedByOwner or LockedByMgr, so the server variants read as unlocked. For example,
		/// LockState equal to LockedByServerMgr gives Locked false.
		/// </summary>
		cRepCase get_rcd_(int index=0)
		{
			cRepCase rcd=new cRepCase();
			rcd.ExistsInDB = true;
			rcd.Id=MainTable.GetFldValue<string>("RcId",index,false);
			rcd.RtId = MainTable.GetFldValue<string>("RtId",index,false);
			rcd.Filler.DeptId = MainTable.GetFldValue<int>("FillDept",index,false);
			rcd.Filler.DeptName = MainTable.GetFldValue<string>("FillDeptName",index,false);
			rcd.Filler.UserId = MainTable.GetFldValue<int>("FillUser",index,false);
			rcd.Filler.UserName = MainTable.GetFldValue<string>("FillUserName",index,false);
			rcd.FillDate = MainTable.GetFldValue<DateTime>("FillDate",index,false);
			rcd.Desc = MainTable.GetFldValue<string>("RcDesc",index,false);
			rcd.State = MainTable.GetFldValue<int>("State",index,false);
			
			rcd.LstFiller.UserId = MainTable.GetFldValue<int>("LstFiller",index,false);
			rcd.LstFiller.UserName = MainTable.GetFldValue<string>("LstFillerName",index,false);
			rcd.LstFillDate = MainTable.GetFldValue<DateTime>("LstFillDate",index,false);
			
			// The open fields go into locals first, because they are copied into rcd only after
			// the session check below succeeds.
			int iOpenState = MainTable.GetFldValue<int>("OpenState",index,false);
			int openBy = MainTable.GetFldValue<int>("OpenBy",index,false);
			string openBySesId=MainTable.GetFldValue<string>("OpenBySesId",index,false);
			string openByName = MainTable.GetFldValue<string>("OpenByName", index, false);

			int iLockState = MainTable.GetFldValue<int>("LockState",index,false);
			rcd.Locked =  (iLockState==(int)RC_LockState.LockedByOwner)
				|| (iLockState==(int)RC_LockState.LockedByMgr);

			// The value is read under the spelling "lockDeleteState", the same spelling CheckState
			// lists in its GetOne field list.
			int iLockDeleteState = MainTable.GetFldValue<int>("lockDeleteState",index,false);
			rcd.LockedDelete = (iLockDeleteState==(int)RC_LockState.LockedByOwner)
				|| (iLockDeleteState==(int)RC_LockState.LockedByMgr);

			rcd.WiId = MainTable.GetFldValue<string>("WiId",index,false);
			
			// OpenState is copied without the session check, so a record can report OpenState
			// above zero while Opened stays false. CheckState uses that gap to spot a stale opener
			// and reset it.
			rcd.OpenState = iOpenState;			

			BOTable sesLogTable = SubTable("ES_SesLog");
			// Looks for the ES_SesLog row whose SesId equals OpenBySesId. Opened and the OpenBy
			// values are set only when such a row is in the sub table buffer, OpenState > 0 and
			// OpenBy != 0. An empty sub table leaves them at their defaults.
			for(int i=0;i<sesLogTable.RecordNum;i++)
			{
				if(sesLogTable.GetFldValue<string>("SesId",i,false)!=openBySesId)
				{
					continue;
				}
				if(iOpenState>0 && openBy!=0)
				{
					rcd.Opened=true;
					rcd.OpenById = openBy;
					rcd.OpenByName = openByName;
					rcd.OpenBySesId = openBySesId;
				}
				// Stops at the first matching session row, whether or not the open fields were
				// copied.
				break;
			}
			
			return rcd;
		}
		

		/// <summary>
		/// Left empty. Writing a record goes through set_rcd_ for a given row index.
		/// </summary>
		protected override void SetBO_()
		{
		}
		/// <summary>
		/// Writes cRepCase values into row index of MainTable; the caller chooses Add or
		/// UpdateByFilter afterwards. RcId is set from both Id and Id_0. rcd.Desc must not be null,
		/// since its Length is read, and it is cut in place on the caller's object.
		/// </summary>
		void set_rcd_(cRepCase rcd,int index=0)
		{
			MainTable.SetFldValue("RcId",rcd.Id,rcd.Id_0,index);
			MainTable.SetFldValue("RtId",rcd.RtId,index);
			
			MainTable.SetFldValue("FillDept", rcd.Filler.DeptId,index);
			MainTable.SetFldValue("FillDeptName", rcd.Filler.DeptName,index);
			MainTable.SetFldValue("FillUser", rcd.Filler.UserId,index);
			MainTable.SetFldValue("FillUserName", rcd.Filler.UserName,index);
			
			// A record that came from the database keeps its FillDate. A new one is stamped with
			// the current time.
			if(rcd.ExistsInDB)
			{
				MainTable.SetFldValue("FillDate",rcd.FillDate,index);	
			}
			else
			{
				MainTable.SetFldValueCurrentTime("FillDate",index);
			}
			
			
			// Keeps RcDesc within its declared width of 2000. For example, a 2500-character Desc
			// is stored, and left on rcd, as its first 2000 characters.
			if(rcd.Desc.Length>2000)
			{
				rcd.Desc = rcd.Desc.Substring(0,2000);
			}
			MainTable.SetFldValue("RcDesc",rcd.Desc,index);
			
			MainTable.SetFldValue("State",rcd.State,index);

			MainTable.SetFldValue("LstFiller",rcd.LstFiller.UserId,index);
			MainTable.SetFldValue("LstFillerName",rcd.LstFiller.UserName,index);
			// Every write through set_rcd_ restamps LstFillDate with the current time, for new and
			// existing records alike.
			MainTable.SetFldValueCurrentTime("LstFillDate",index);

			//////////agent
			MainTable.SetFldValue("ReplacerId_Fill",rcd.Filler.AgentId,index);
			MainTable.SetFldValue("ReplacerName_Fill",rcd.Filler.AgentName,index);
			MainTable.SetFldValue("ReplacerId_LstFill",rcd.LstFiller.AgentId,index);
			MainTable.SetFldValue("ReplacerName_LstFill",rcd.LstFiller.AgentName,index);

			MainTable.SetFldValue("WiId",rcd.WiId,index);
			MainTable.SetFldValue("OpenId",rcd.Filler.OpenId,index);
		}
		#endregion
		//rcd
		internal bool case_newRc_(ref cRepCase rcd, bool setOpenState=false,int openUId=0,string openUName="")
		{
			// Inserts one new record from rcd at row 0, after clearing buffers left over from any
			// earlier call. An empty Id is replaced with a new id from DBHelper.GetSysId_s, and
			// the caller sees it on rcd. Returns the result of Add.
			ClearValues();

			if(string.IsNullOrEmpty(rcd.Id))
			{
				rcd.Id = DBHelper.GetSysId_s(dba, CESEnum_SysId.SysIdRcId);
			}

			set_rcd_(rcd,0);
			///set openState
			if(setOpenState)
			{
				int rowIdx=0;
				// Marks the record as opened by openUId under the current login's sesId. This is
				// the id get_rcd_ later looks for in ES_SesLog.
				MainTable.SetFldValue("OpenState", (int)RC_OpenState.Opened, rowIdx);
				MainTable.SetFldValue("OpenBy", openUId, rowIdx);
				MainTable.SetFldValue("OpenByName", openUName, rowIdx);
				MainTable.SetFldValue("OpenBySesId", m_oConnState.loginInfo.sesId, rowIdx);
			}
			return Add(true,"");
		}
		/// <summary>
		/// Batch form of case_newRc_. Each list item becomes row iRow in list order, and each item
		/// without an Id receives its own new id before its row is written. All rows are then
		/// inserted by one Add call.
		/// </summary>
		internal bool case_newRc_s(List<cRepCase> rcd, bool setOpenState = false, int openUId = 0, string openUName = "")
		{
			ClearValues();
			int iRow=0;
			foreach(cRepCase rc in rcd)
			{
				if (string.IsNullOrEmpty(rc.Id))
				{
					rc.Id = DBHelper.GetSysId_s(dba, CESEnum_SysId.SysIdRcId);
				}
				set_rcd_(rc, iRow);
				if (setOpenState)
				{
					MainTable.SetFldValue("OpenState", (int)RC_OpenState.Opened, iRow);
					MainTable.SetFldValue("OpenBy", openUId, iRow);
					MainTable.SetFldValue("OpenByName", openUName, iRow);
					MainTable.SetFldValue("OpenBySesId", m_oConnState.loginInfo.sesId, iRow);
				}
				iRow++;
			}
			return Add(true, "", true);
		}
		/// <summary>
		/// Updates an existing record. set_rcd_ fills the whole row, but only the columns named in
		/// updFldList are written, so RtId, Filler, FillDate and the first-fill agent columns keep
		/// their stored values.
		/// </summary>
		internal bool case_updateRc_(cRepCase rcd,bool resetOpenState)
		{
			ClearValues();
			set_rcd_(rcd,0);
				int rowIdx=0;

				// A select with rowlock and XLOCK hints on the target row. When a transaction is
				// open on m_oDba, this takes an exclusive lock on that RcId that lasts until the
				// transaction ends, before the update runs.
				string lockSql = "select 1 from ES_RepCase with(rowlock,XLOCK) where RcId=?";
				ObraVan.cESParams lockParams = new ObraVan.cESParams();
				DBHelper.SetCol(ref lockParams, "RcId", rcd.Id, ESDataTypes.eChar);
				m_oDba.ExecSql(ref lockSql, lockParams);

				// LstFillDate is in this list, so each update stores the current time set by
				// set_rcd_.
				string updFldList = "RcDesc,LstFiller,LstFillerName,ReplacerId_Lstfill,ReplacerName_Lstfill,LstFillDate,State,WiId";
				// With resetOpenState, the four open columns are also written, as NotOpened, 0 and
				// empty strings, which releases the record from whoever had it open.
				if (resetOpenState) {
					updFldList = updFldList + ",OpenState,OpenBy,OpenByName,OpenBySesId";
					MainTable.SetFldValue("OpenState", (int)RC_OpenState.NotOpened, rowIdx);
					MainTable.SetFldValue("OpenBy", 0, rowIdx);
					MainTable.SetFldValue("OpenByName","" , rowIdx);
					MainTable.SetFldValue("OpenBySesId", "", rowIdx);
				}
				MainTable.SetFilter("RcId",rcd.Id);
				// A failed update sets the table's error and returns false. A filter that matches
				// no row is not checked for here.
				if(!MainTable.UpdateByFilter(updFldList))
				{
					SetErr(MainTable.ErrInfo);
					return false;
				}
			return true;
		}
		/// <summary>
		/// Sets owner to true when a row exists with both this RcId and OpenBySesId equal to sesId.
		/// For example, the record open under another session gives zero rows and owner false. A
		/// failed GetOne throws instead of returning.
		/// </summary>
		internal void case_checkOwner_(string rcId,string sesId,ref bool owner)
		{
			ClearValuesAndFilter();
			
			BOTable bt = MainTable;
			
			bt.SetFilter("RcId",rcId);
			bt.SetFilter("OpenBySesId",sesId);
			if(!bt.GetOne("RcId"))
			{
				ThrowError(bt.ErrInfo);
			}
			owner = bt.RecordNum>0;
		}
        /// <summary>
        /// Returns true when any record of rtId has openstate 1, a non-zero OpenBy, and a non-empty
        /// name and session id. That session must still have an ES_SesLog row, and OpenBy must
        /// match a user in ES_v_User. The matching user names are gathered into userNames,
        /// separated by commas, with Pubfunc.f_appItemToList.
        /// </summary>
        public bool HasCheckoutRC(string rtId, ref string userNames)
        {
            try
            {
                ObraVan.cESParams dbParams = new ObraVan.cESParams();
                string sql = "select u.UserName from ES_RepCase rc, ESSystem..ES_SesLog l, ES_v_User u where rc.OpenBySesId = l.SesId and rc.RtId=? and rc.openstate = 1 and rc.OpenBy <> 0 and rc.OpenByName <> '' and rc.OpenBySesId <> '' and rc.OpenBy = u.UserId";
                DBHelper.SetCol(ref dbParams, "RtId", rtId, ESDataTypes.eChar);
                ObraVan.IESRecordset oRs = m_oDba.ExecQuery(sql, dbParams);

                userNames = "";
                while (!oRs.eof)
                {
                    Pubfunc.f_appItemToList(oRs.get_fieldsText(0), ref userNames, ",", false);
                    oRs.MoveNext();
                }

                // The result comes from the recordset's rowCount, not from userNames.
                return oRs.rowCount > 0;
            }
            catch (Exception e)
            {
                SetErr(e);
                return false;
            }
        }
		/// <summary>
		/// Check the state of the RC with the checked out by info
		/// </summary>
		[Obsolete("OBSOLETE")]
		public bool CheckState(string rcId,ref string rtId, ref string lastWiId,ref bool opened,ref string openBy,ref string desc
			,ref bool unlock,ref bool checkOutByOwn,ref int openState)
		{
			// Forwards to the full overload with a local lockedDelete, whose result is discarded.
			bool bLockedDelete = false;
			return CheckState(rcId, ref rtId, ref lastWiId, ref opened, ref openBy, ref desc
				, ref unlock, ref checkOutByOwn,ref bLockedDelete,ref openState);
		}
		/// <summary>
		/// 返回是否成功读取到RC 信息，不检查是否已经check out 锁定
		/// </summary>
		public bool CheckState(string rcId,ref string rtId, ref string lastWiId,ref bool opened,ref string openBy,ref string desc
			,ref bool unlock,ref bool checkOutByOwn,ref bool lockedDelete,ref int openState)
		{
			// Loads the record through CheckState(rcId, ref rc) and copies its fields to the ref
			// outputs. unlock is the negation of Locked. checkOutByOwn needs Opened, the same user
			// id and the same session id as the current login, so the same user in another session
			// gets false.
			cRepCase rc = new cRepCase();

			bool b = CheckState(rcId,  ref rc);
			string openBySesId="";
			if(b)
			{
				rtId = rc.RtId;
				opened = rc.Opened;
				openBy = rc.OpenByName;
				desc = rc.Desc;
				lastWiId = rc.WiId;
				unlock = rc.Locked==false;
				checkOutByOwn = (opened) && (rc.OpenById == m_oConnState.loginInfo.userId)
					&&(m_oConnState.loginInfo.sesId==rc.OpenBySesId);
				openBySesId = rc.OpenBySesId;
				lockedDelete = rc.LockedDelete;
				openState = rc.OpenState;
			}
			
			// 有可能在librarydirector中被修改，需要再次检查
			// 如果 openBySesId 不存在， 则进行重置
			if(openState>0)
			{
				ESSessionRepo sesLog = new ESSessionRepo();
				sesLog.Connect(m_oConnState);
				
				if(!sesLog.CheckSesIdExists(openBySesId))
				{
					bool iTrans=false;
					BeginTrans(ref iTrans);
					BOTable bTmp = MainTable;
					bTmp.ClearValuesAndFilter();
					bTmp.SetFilter("RcId",rcId);
					bTmp.SetFldValue("OpenState",(int)RC_OpenState.NotOpened,0);
					bTmp.SetFldValue("OpenBy",0,0);
					bTmp.SetFldValue("OpenByName","",0);
					bTmp.SetFldValue("OpenBySesId","",0);
					if(!bTmp.UpdateByFilter("OpenState,OpenBy,OpenByName,OpenBySesId"))
					{
						ThrowError(bTmp.ErrInfo);
					}
					CommitTrans(ref iTrans);
					
					// The second read repeats the copy above with the same rules, so callers see
					// values after the reset rather than the stale opener.
					b = CheckState(rcId, ref rc);
					if (b)
					{
						rtId = rc.RtId;
						opened = rc.Opened;
						openBy = rc.OpenByName;
						desc = rc.Desc;
						lastWiId = rc.WiId;
						unlock = rc.Locked == false;
						checkOutByOwn = (opened) && (rc.OpenById == m_oConnState.loginInfo.userId)
							&& (m_oConnState.loginInfo.sesId == rc.OpenBySesId);
						lockedDelete = rc.LockedDelete;
						openState = rc.OpenState;
					}
				}
			}

			return b;
		}

		/// <summary>
		/// Returns whether the record with this RcId could be loaded, discarding the record itself.
		/// </summary>
		public bool CheckState(string rcId)
		{
			cRepCase rc = new cRepCase();
			return CheckState(rcId,ref rc);
		}
		/// <summary>
		/// Deletes the record matched by RcId with Delete(true, true), throwing on failure. It then
		/// deletes ES_Notice rows for the same RcId and the login's appId, which have no AddFk to
		/// the main table.
		/// </summary>
		internal void case_deleteRc_(string rcId)
		{
			ClearValuesAndFilter();
			
			MainTable.SetFilter("RcId",rcId);
			if(!Delete(true,true))
			{
				ThrowError(ErrInfo);
			}
			//ESHeader
			BOTable bl = SubTable("ES_Notice");
			bl.SetFilter("RcId",rcId);
			bl.SetFilter("AppId",m_oConnState.loginInfo.appId);
			if(!bl.Delete(true))
			{
				ThrowError(bl.ErrInfo);
			}
		}
        /// <summary>
        /// Same as case_deleteRc_, but filtered by RtId, so every record of that template goes,
        /// together with its notices for the current app.
        /// </summary>
        internal void case_delRcByRT_(string rtId)
        {
            ClearValuesAndFilter();

            MainTable.SetFilter("RtId", rtId);
            if (!Delete(true, true))
            {
                ThrowError(ErrInfo);
            }
            //////// notice
            BOTable bl = SubTable("ES_Notice");
            bl.SetFilter("RtId", rtId);
            bl.SetFilter("AppId", m_oConnState.loginInfo.appId);
            if (!bl.Delete(true))
            {
                ThrowError(bl.ErrInfo);
            }
        }
		/// <summary>
		/// 删除rc 包含link相关图片
		/// </summary>
		/// <param name="rtfIds">csv rtfIds</param>
		internal void case_deletePic_(string rcId,string rtfIds)
		{
			// An empty csv of RtfId values returns without touching the buffers. Otherwise
			// ES_CasePic rows, then ES_CaseLink rows, are deleted for this RcId where RtfId is in
			// the list. For example, "3,7" removes both tables' rows with RtfId 3 or 7.
			if (string.IsNullOrEmpty(rtfIds)) 
			{
				return;
			}

			ClearValues();

			BOTable bTmp = SubTable("ES_CasePic");
			bTmp.SetFilter("RcId",rcId);
			bTmp.SetFilterIn("RtfId",rtfIds);

			if (!bTmp.Delete())
			{
				ThrowError(bTmp.ErrInfo);
			}


			bTmp = SubTable("ES_CaseLink");
			bTmp.SetFilter("RcId",rcId);
			bTmp.SetFilterIn("RtfId",rtfIds);
			
			if (!bTmp.Delete())
			{
				ThrowError(bTmp.ErrInfo);
			}

		}
		/// <summary>
		/// Loads the main row for rcId together with the ES_SesLog sub table, then converts row 0
		/// with get_rcd_. ES_SesLog is needed so that get_rcd_ can set Opened. A failed GetOne
		/// returns false with the error it left. A missing row records RecordDoesNotExist with the
		/// rcId and returns false.
		/// </summary>
		public bool CheckState(string rcId, ref cRepCase rc)
		{
			ClearValuesAndFilter();

			BOTable bTable = MainTable;
			bTable.SetFilter("RcId", rcId);

			if (!GetOne(false,"ES_SesLog", "RtId,RcDesc,OpenState,OpenBy,OpenByName,OpenBySesId,WiId,LockState,lockDeleteState", true, false))
				return false;
			if (bTable.RecordNum == 0)
			{
				SetErr((int)ObraVan.CESEnum_ErrorMsg.RecordDoesNotExist,new string[]{rcId});
				return false;
			}
			rc = get_rcd_(0);

			return true;
		}
		internal void case_getFormat2Local_(string kk, string rcId)
		{
			// rs is declared outside the try so the finally can release it. A using statement on a
			// null reference skips the Dispose call.
			IESRecordset rs = null;
            try
            {
                // Copies the record's ES_CaseFormat rows into the local "case_format" table,
                // tagging every row with kk so that case_getFormatFromLocal_ can find them. With
                // no format rows, it returns before any local connection is made.
                BOTable t = SubTable("ES_CaseFormat");
                t.ClearValuesAndFilter();
                t.SetFilter("RcId", rcId);

                rs = t.GetRs(false);

                if (rs == null)
                {
                    ThrowError("Error in cESRepCase.case_getFormat2Local_: " + t.ErrInfo);
                }
                if (rs.eof)
                {
                    return;
                }
                // The local connection is created on first use from m_sLocalDbKey and then reused
                // by later calls. An empty key throws.
                if (m_oDba2Local == null)
                {
                    if (string.IsNullOrEmpty(m_sLocalDbKey))
                    {
                        ThrowError("Error in cESRepCase.case_getFormat2Local_: local db key is null");
                    }
                    m_oDba2Local = DBHelper.CreateDba2Local(m_sLocalDbKey, "");
                }

                BOTable bLocal = oLocalDB.GetLocalTable("case_format");
                bLocal.JoinTrans(m_oDba2Local);
                int iRow = 0;
                while (!rs.eof)
                {
                    bLocal.SetFldValue("kk", kk, iRow);
                    bLocal.SetFldValue("RtfId", rs.get_fieldsInt("RtfId"), iRow);
                    bLocal.SetFldValue("Sh", rs.get_fieldsInt("Sh"), iRow);
                    bLocal.SetFldValue("R", rs.get_fieldsInt("R"), iRow);
                    bLocal.SetFldValue("C", rs.get_fieldsInt("C"), iRow);
                    bLocal.SetFldValue("Data", rs.get_fieldsText("Data", ""), iRow);

                    rs.MoveNext();
                    iRow++;
                }
                // All copied rows are inserted in one Add2DB call after the loop, with -1 as the
                // first argument.
                if (!bLocal.Add2DB(-1, "", true))
                {
                    ThrowError("Error in cESRepCase.case_getFormat2Local_: " + t.ErrInfo);
                }
            }
            finally
            {
                using (rs) { }
            }
		}

		/// <summary>
		/// 把localdb 中最后的格式化结果写入rc
		/// </summary>
		/// <param name="bAppend">前面已经删除了原有的format</param>
		internal void case_getFormatFromLocal_(string kk, string rcId,bool bAppend=false)
		{
            // Replaces the record's ES_CaseFormat rows with the local "case_format" rows tagged
            // kk. Unless bAppend is set, the existing rows for rcId are deleted first, and this
            // delete runs before the local database is opened. If no local rows carry kk, nothing
            // is inserted. Without bAppend, the record is then left with no format rows.
            IESRecordset rs = null;
            BOTable t = SubTable("ES_CaseFormat");
            if (!bAppend)
            {
                t.ClearFilter();
                t.SetFilter("RcId", rcId);
                if (!t.Delete())
                {
                    ThrowError(t.ErrInfo);
                }
            }

            try
            {
			    BOTable bLocal=oLocalDB.GetLocalTable("case_format");
			    // Same lazy creation of m_oDba2Local as in case_getFormat2Local_, including the
			    // throw on an empty key.
			    if(m_oDba2Local==null)
			    {
				    if(string.IsNullOrEmpty(m_sLocalDbKey))
				    {
					    ThrowError("Error in cESRepCase.case_getFormat2Local_: local db key is null");
				    }
					m_oDba2Local = DBHelper.CreateDba2Local(m_sLocalDbKey, "");
			    }
			    bLocal.Connect(m_oDba2Local);
			    bLocal.ClearValues();
			    bLocal.SetFilter("kk",kk);
                rs = bLocal.GetRs(false);
			    if (rs.eof)
			    {
				    return;
			    }
			    t.ClearValues();
			    // Local rows map back one to one, RtfId, sh, r, c and Data, each stamped with the
			    // target rcId.
			    int iRow=0;
			    while (! rs.eof)
			    {
				    t.SetFldValue("RcId",rcId,iRow);
				    t.SetFldValue("RtfId",rs.get_fieldsInt("rtfId"),iRow);
				    t.SetFldValue("sh",rs.get_fieldsInt("sh"),iRow);
				    t.SetFldValue("r",rs.get_fieldsInt("r"),iRow);
				    t.SetFldValue("c",rs.get_fieldsInt("c"),iRow);
				    t.SetFldValue("Data",rs.get_fieldsText("data"),iRow);

				    rs.MoveNext();
				    iRow++;
			    }
                if (!t.Add2DB(-1, "", false, -1, false, true))
                {
                    ThrowError(t.ErrInfo);
                }
            }
            finally
            {
                using (rs) { }
            }
		}
		/// <summary>
		/// Loads the full main row for rcId and converts it with get_rcd_. Returns null with an
		/// error set when the read fails or no row matches. Opened is set only if matching
		/// ES_SesLog rows are in the sub table buffer, and this method requests only the main
		/// table.
		/// </summary>
		public cRepCase GetOne(string rcId)
		{
			cRepCase rc;
			
			ClearValuesAndFilter();
			MainTable.SetFilter("RcId",rcId);
			
			if(!MainTable.GetOne(""))
			{
				SetErr(MainTable.ErrInfo);
				return null;
			}
			if( MainTable.RecordNum==0)
			{
				SetErr((int)CESEnum_ErrorMsg.RecordDoesNotExist,new string[]{rcId});
				return null;
			}

			rc = get_rcd_();
			return rc;
		}
		/// <summary>
		/// Returns an open recordset of ES_CaseLink rows whose LinkNo is in the csv, or null for
		/// empty input or on error. For example, "L1,L2" runs "linkNo in (?,?)" with two
		/// parameters. The caller is left to dispose the recordset.
		/// </summary>
		public IESRecordset GetCaseLinkByLinkNos(string linkNos)
		{
			if (string.IsNullOrEmpty(linkNos))
			{
				return null;
			}
			try { 
				ObraVan.cESParams dbParam = new ObraVan.cESParams();
				string sql = "select RcId,LinkNo,fileType,RtfId,sh,r,c,display,fileName from ES_CaseLink where linkNo in ({0})";
				sql = string.Format(sql, AddInParams(ref dbParam, linkNos));
				return m_oDba.ExecQuery(sql, dbParam);
			}
			catch (Exception e)
			{
				SetErr("Error in cRepCase.GetCaseLinkByLinkNos: "+e.Message, ObraVan.CESEnum_ErrType.Customed, "");
				return null;
			}
		}
		/// <summary>
		/// Splits csv on commas and adds one eChar parameter per value, in order, returning
		/// matching placeholders. For example, "A,B,C" gives "?,?,?". Values are not trimmed, and
		/// an empty string yields one "?" bound to "". Because the placeholders are positional,
		/// callers must add parameters in the order their ? marks appear in the SQL.
		/// </summary>
		static string AddInParams(ref ObraVan.cESParams dbParam, string csv)
		{
			string[] values = csv.Split(',');
			string placeholders = "";
			for (int i = 0; i < values.Length; i++)
			{
				if (i > 0)
				{
					placeholders += ",";
				}
				placeholders += "?";
				DBHelper.SetCol(ref dbParam, "", values[i], ESDataTypes.eChar);
			}
			return placeholders;
		}
		/// <summary>
		/// Stamps PrintTime on the record and inserts one ES_CasePrtLog row, with the login user,
		/// client computer and ip, tId, wiId and a new PrtId, inside one transaction. The error
		/// paths return false. EndTrans in finally runs on every exit.
		/// </summary>
		public bool setPrintTime(string rcId,int tId=0, string wiId="")
		{
			ClearValuesAndFilter();
			MainTable.SetFilter("RcId",rcId);
			// The value and the RcId filter are prepared before the transaction begins. The update
			// inside it writes only the PrintTime column.
			MainTable.SetFldValueCurrentTime("PrintTime",0);

			bool iTrans = false;
			try {
				BeginTrans(ref iTrans);

				// update Rc
				if (!MainTable.UpdateByFilter("PrintTime"))
				{
					SetErr(MainTable.ErrInfo);
					return false;
				}

				// add to history
				BOTable t = SubTable("ES_CasePrtLog");
				t.SetFldValue("RcId", rcId);
				t.SetFldValueCurrentTime("PrtTime");
				t.SetFldValue("PrtUid", m_oConnState.loginInfo.userId);
				t.SetFldValue("computer", m_oConnState.clientInfo.computerName);
				t.SetFldValue("Ip", m_oConnState.clientInfo.ip);
				t.SetFldValue("TId", tId);
				t.SetFldValue("WiId", wiId);
				t.SetFldValue("PrtId", DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdPrintLog));
				if (!t.Add2DB())
				{
					SetErr(t.ErrInfo);
					return false;
				}
				bool result= CommitTrans(ref iTrans);

				return result;
			}
			catch (Exception e)
			{
				SetErr("Error in cRepCaseRepo.setPrintTime: " + e.Message, ObraVan.CESEnum_ErrType.Customed, "");
				RollbackTrans(ref iTrans);
				return false;
			}
			finally
			{
				EndTrans(iTrans);
			}
		}
		/// <summary>
		/// Returns the record's print log, newest first (PrtTime desc), as a cCasePrtLogs list. It
		/// is empty when there are no log rows, and null with an error set when the read fails.
		/// </summary>
		public cCasePrtLogs GetPrintLog(string rcId)
		{
			BOTable t = SubTable("ES_CasePrtLog");
			t.ClearValuesAndFilter();
			t.SetFilter("RcId", rcId);

			if (!t.GetList(false,"PrtId,PrtTime,UserName,Client,TName", "PrtTime desc"))
			{
				SetErr(t.ErrInfo);
				return null;
			}
			cCasePrtLogs fl = new cCasePrtLogs();
			cCasePrtLog f ;
			for (int i = 0; i < t.RecordNum; i++)
			{
				 f = new cCasePrtLog();

				f.PrtId = t.GetFldValue<int>("PrtId",i,false);
				f.PrtTime = t.GetFldValue<DateTime>("PrtTime",i,false);
				f.UserName = t.GetFldValue<string>("UserName",i,false);
				f.Client = t.GetFldValue<string>("Client",i,false);
				f.TName = t.GetFldValue<string>("TName",i,false);

				fl.Add(f);
			}

			return fl;
		}

		/// <summary>
		/// Deletes the log rows whose PrtId is in the csv list prtIds, inside a transaction.
		/// Returns false with an error on failure, otherwise the result of CommitTrans.
		/// </summary>
		public bool DelPrintLog(string prtIds)
		{
			ClearErr();
			bool iTrans=false; 

			try
			{
				BeginTrans(ref iTrans);
				BOTable t = SubTable("ES_CasePrtLog");
				t.ClearValuesAndFilter();
				t.SetFilterIn("PrtId", prtIds);
				if (!t.Delete())
				{

					SetErr(t.ErrInfo);
					return false;
				}
				return CommitTrans(ref iTrans);
			}
			catch (Exception e)
			{
				SetErr(e.Message, ObraVan.CESEnum_ErrType.Customed, "");
				return false;
			}
			finally
			{
				EndTrans(iTrans);
			}

		}

		/// <summary>
		/// Returns true while the record may still be printed. The limit is the task's PrintTimes
		/// when tId is given and non-zero, otherwise the template's. A limit of 0 means no limit.
		/// The number of log rows for rcId, narrowed to tId when given, must stay below the limit.
		/// For example, with a limit of 2 and two logged prints it returns false.
		/// </summary>
		public bool CheckPrintTimes(string rtId, string rcId, int tId)
		{
			int rtPrintTimes =0, taskPrintTimes=0,printTimes=0;
			// get rt printtimes
            cTmpRepo oRtRepo = new cTmpRepo();
            oRtRepo.Connect(m_oConnState, "", "");
            cTmp tp = oRtRepo.GetOne(rtId, CESEnum_KeyName.esById, false, false);


			if (tp == null)
			{
                ThrowError(oRtRepo.ErrInfo);
			}
			rtPrintTimes =tp.Prop.PrintTimes;

			// get task printtimes if possible
			if (tId != 0)
			{
				cWorkflowRepo oWfRepo = new cWorkflowRepo();
				oWfRepo.Connect(dba);
				cWfTask task = oWfRepo.GetOneTask(tId,false);

				taskPrintTimes = task.PrintTimes;

				if (taskPrintTimes == 0)
				{
					printTimes = rtPrintTimes;
				}
				else{
					printTimes = taskPrintTimes;
				}

			}
			//not in task
			else
			{
				printTimes = rtPrintTimes;
			}


			// No limit configured, so the print log is not read.
			if (printTimes == 0)
					return true;

			// Check times in printLog
			BOTable t = SubTable("ES_CasePrtLog");
			t.ClearValuesAndFilter();
			t.SetFilter("RcId", rcId);
			if (tId != 0)
			{
				t.SetFilter("TId",tId);
			}

			IESRecordset ors = t.GetRs(false);
			if (ors == null)
			{
				ThrowError(t.ErrInfo);
			}

			// True only when the logged count is below printTimes. Equal counts already refuse.
			return !(ors.rowCount >= printTimes);
		}

		/// <summary>
		/// Batch check over csv lists of rcIds and wiIds. Returns true when no record has reached
		/// its print limit, and throws on failures.
		/// </summary>
		public bool CheckPrintTimes(string rtId, string rcIds, string wiIds)
		{
			int rtPrintTimes = 0;
			// get rt printtimes
            cTmpRepo oRtRepo = new cTmpRepo();
            oRtRepo.Connect(m_oConnState, "", "");
            cTmp tp = oRtRepo.GetOne(rtId, CESEnum_KeyName.esById, false, false);


			if (tp == null)
			{
				ThrowError(oRtRepo.ErrInfo);
			}
			rtPrintTimes = tp.Prop.PrintTimes;

			IESRecordset rs=null;
			try
			{
				string sql = "";
				ObraVan.cESParams dbParam = new ObraVan.cESParams();
				// when print in server html report
				// check print logs only for each single RC , ignore the wi 
				if (string.IsNullOrEmpty(wiIds))
				{
					// if rt does not require, do not check
					if (rtPrintTimes == 0)
					{
						return true;
					}
					sql = "select rcId,count(rcId) cnt from ES_CasePrtLog where rcId in ({0}) group by RcId having count(rcId) >= ?";
					string sqlFormat_Rc = AddInParams(ref dbParam, rcIds);
					sql = string.Format(sql, sqlFormat_Rc);
					DBHelper.SetCol(ref dbParam, "", rtPrintTimes, ESDataTypes.eInteger);

				}
				else // when print in client with paper
				{
					//   time check should be done per task
					sql = @"select 1 from 
                            (
		                        select l.rcId,l.tId,count(l.rcId) cnt,t.pt
		                        from ES_CasePrtLog l, 
		                        (
                                    select distinct wft.tId, case when wft.PrintTimes = 0 then ? else wft.PrintTimes end as pt 
                                    from ES_WfTask wft,ES_WorkItem wi
                                    where wft.tId = wi.tId and wi.wiid in ({0})
                                  ) t
		                        where l.tid=t.tId and l.rcid in ({1}) and t.pt > 0 
		                        group by l.rcId,l.tId,t.pt
		                    ) t0 
		                    where t0.cnt >= t0.pt";

					// The template limit is bound first because its ? in the CASE comes before {0}
					// and {1}. The work item ids and then the record ids follow in the same order
					// as the placeholders.
					DBHelper.SetCol(ref dbParam, "", rtPrintTimes, ESDataTypes.eInteger);
					string sqlFormat_Wi = AddInParams(ref dbParam, wiIds);
					string sqlFormat_Rc = AddInParams(ref dbParam, rcIds);
					sql = string.Format(sql, sqlFormat_Wi, sqlFormat_Rc);

				}
				rs = m_oDba.ExecQuery(sql, dbParam);
				// eof means no record reached its limit, so printing is allowed.
				return rs.eof;
			}
			catch(Exception e)
			{
				throw e;
			}
			finally
			{
				using(rs){}
			}
		}
		/// <summary>
		/// Resets the open state of the records in the csv. Rows with State -1 are deleted instead.
		/// Other rows are reset only when owner is set or the current session is the opener. A
		/// ShareDoc row is checked in through ESShareDocRepo. If someone still holds the shared
		/// doc, its OpenBy, name and session are written back in place of clearing.
		/// </summary>
		internal void case_updateOpenLockStates(string rcIds, bool owner = false)
		{
			ClearValuesAndFilter();
			MainTable.SetFilterIn("RcId", rcIds);
			MainTable.GetList(false,"RcId,State,OpenBySesId,OpenState");
			// A csv that matches no rows ends here without any writes.
			if (MainTable.RecordNum <= 0)
			{
				return;
			}

			string delete_rcIds = "";
			string update_rcIds = "";

            string rcId = "";

            Dictionary<string, ESShareDocState> docRcStateDic = new Dictionary<string, ESShareDocState>();

            // 状态为-1的表单，直接删掉
			int pos = 0;
			for (pos = 0; pos < MainTable.RecordNum; pos++)
			{
				rcId = MainTable.GetFldValue<string>("RcId", pos);
				if (MainTable.GetFldValue<int>("State", pos) == -1)
				{
					Pubfunc.f_appItemToList(rcId, ref delete_rcIds, ",");
				}
				else
				{
					if (owner || (m_oConnState.loginInfo.sesId == MainTable.GetFldValue<string>("OpenBySesId", pos)))
					{
						Pubfunc.f_appItemToList(rcId, ref update_rcIds, ",");
					}
					// CheckIn is called for every ShareDoc row that is not State -1, even when
					// that row is not in update_rcIds.
					if (MainTable.GetFldValue<int>("OpenState", pos) == (int)RC_OpenState.ShareDoc)
					{
						ESShareDocRepo oShareDocRepo = new ESShareDocRepo();
						oShareDocRepo.Connect(st, "", "", "");
						ESShareDocState sds = oShareDocRepo.CheckIn(rcId, "", "");

						// Only share states with a non-zero OpenBy are kept. The update loop then
						// writes ShareDoc for those rows and clears the others.
						if (sds.OpenBy != 0)
						{
							docRcStateDic.Add(rcId, sds);
						}
					}
				}

			}


            // do rc:
            if (!string.IsNullOrEmpty(update_rcIds))
            {
                // Each record is updated under its own RcId filter. The first failure throws,
                // leaving earlier rows updated.
                string[] updArr = update_rcIds.Split(',');
                for (int i1 = 0; i1 < updArr.Length; i1++)
                {
                    MainTable.ClearFilter();
                    MainTable.SetFilter("RcId", updArr[i1]);
                   
                    // check doc shared or not
                    if (docRcStateDic.ContainsKey(updArr[i1]))
                    {
                        ESShareDocState sds = docRcStateDic[updArr[i1]];
                        MainTable.SetFldValue("OpenState", (int)RC_OpenState.ShareDoc);
                        MainTable.SetFldValue("OpenBy", sds.OpenBy);
                        MainTable.SetFldValue("OpenByName", sds.OpenByName);
                        MainTable.SetFldValue("OpenBySesId", sds.SesId);
                    }
                    else
                    {
                        MainTable.SetFldValue("OpenState", (int)RC_OpenState.NotOpened);
                        MainTable.SetFldValue("OpenBy", 0);
                        MainTable.SetFldValue("OpenByName", "");
                        MainTable.SetFldValue("OpenBySesId", "");
                    }

                    if (!MainTable.UpdateByFilter("OpenState,OpenBy,OpenByName,OpenBySesId"))
                    {
                        ThrowError(MainTable.ErrInfo);
                    }
                    
                }
            }

			//delete bad rc
			if (!string.IsNullOrEmpty(delete_rcIds))
			{
                // Rows with State -1 are deleted one at a time by RcId, throwing on the first
                // failure.
                string[] delArr = delete_rcIds.Split(',');
                for (int i1 = 0; i1 < delArr.Length; i1++)
                {
                    MainTable.ClearFilter();
                    MainTable.SetFilter("RcId", delArr[i1]);
                    if (!MainTable.Delete())
                    {
                        ThrowError(MainTable.ErrInfo);
                    }
                }
			}
		}

        /// <summary>
        /// With timeType 0, returns the earliest and latest FillDate of the records of a template.
        /// With any other value, it returns the earliest and latest comDate of ES_WorkItem rows
        /// with this tId and state 2. In that case the id is parsed with int.Parse before the try,
        /// so a non-numeric value throws to the caller.
        /// </summary>
        public bool GetTime(string rtIdOrWftId, ref string startTime, ref string endTime,int timeType)
        {
            string sql="";
            ObraVan.cESParams dbParam = new ObraVan.cESParams();
            if (timeType == 0)
            {
                sql = "select min(fillDate) as startTime,max(fillDate) as endTime from ES_RepCase where rtId = ?";
                DBHelper.SetCol(ref dbParam,"rtId",rtIdOrWftId);
            }
            else
            {
                sql = "select min(comDate) as startTime,max(comDate) as endTime from ES_WorkItem where tId = ? and state = 2";
                DBHelper.SetCol(ref dbParam, "tId", int.Parse(rtIdOrWftId));
            }

            ObraVan.IESRecordset rs = null;
            try
            {
                rs = m_oDba.ExecQuery(sql, dbParam);

                // No rows returns true and leaves startTime and endTime as passed in.
                if (rs.eof)
                {
                    return true;
                }

                // Either bound coming back null returns false without an error set. The times are
                // then converted with ToString.
                if (rs.get_fields("startTime", Missing.Value) == null)
                {
                    return false;
                }
                if (rs.get_fields("endTime", Missing.Value) == null)
                {
                    return false;
                }

                startTime = rs.get_fields("startTime", Missing.Value).ToString();
                endTime = rs.get_fields("endTime", Missing.Value).ToString();
                return true;	
            }
            catch (Exception e)
            {
                SetErr("Error in cRepCaseRepo.GetTime: " + e.Message, ObraVan.CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                using (rs) { }
            }
        }


        /// <summary>
        /// Switches a record's lock flags between their owner or manager forms and the matching
        /// server forms. Passing -1 for either state loads both from the row, and a failed read or
        /// missing row throws before any transaction starts. Errors inside the transaction are
        /// caught, recorded and rolled back, and the method returns false.
        /// </summary>
        public bool OpenLock(string rcId, int lockState = -1, int lockDeleteState = -1)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("RcId", rcId);
            if (lockState == -1 || lockDeleteState == -1)
            {
                if (!MainTable.GetOne("LockState,LockDeleteState",false))
                {
                    ThrowError(MainTable.ErrInfo);
                }

                if (MainTable.RecordNum == 0)
                {
                    ThrowError((int)ObraVan.CESEnum_ErrorMsg.RecordDoesNotExist, new string[] { rcId });
                }
                if (lockState == -1)
                {
                    lockState = MainTable.GetFldValue<int>("LockState", 0,false);
                }
                if (lockDeleteState == -1)
                {
                    lockDeleteState = MainTable.GetFldValue<int>("LockDeleteState", 0, false);
                }
            }
            bool iTrans = false;
            try
            {
                BeginTrans(ref iTrans);
                int iNewLockState = 0;

                // A delete lock held by the owner swaps with its server form, and
                // LockDeleteInServer is cleared. A manager-type LockState is zeroed in the same
                // update. For example, lockDeleteState LockedByOwner becomes LockedByServerOwner.
                if (lockDeleteState == (int)RC_LockState.LockedByOwner
                    || lockDeleteState == (int)RC_LockState.LockedByServerOwner)
                {
                    if (lockDeleteState==(int)RC_LockState.LockedByOwner)
                    {
                        iNewLockState=(int)RC_LockState.LockedByServerOwner;
                    }
                    else if (lockDeleteState==(int)RC_LockState.LockedByServerOwner)
                    {
                        iNewLockState=(int)RC_LockState.LockedByOwner;
                    }

                    MainTable.SetFldValue("LockDeleteState", iNewLockState, 0);
                    MainTable.SetFldValue("LockDeleteInServer", 0, 0);

                    if (lockState == (int)RC_LockState.LockedByMgr
                        || lockState == (int)RC_LockState.LockedByServerMgr)
                    {
                        MainTable.SetFldValue("LockState", 0, 0);
                    }
                    if (!MainTable.UpdateByFilter("LockDeleteState,LockDeleteInServer,LockState"))
                    {
                        ThrowError(MainTable.ErrInfo);
                    }
                }
                // This test uses the lockState and lockDeleteState values from before the update
                // above. With lockDeleteState LockedByOwner and lockState NotLocked or one of the
                // server forms, LockState is left alone and the transaction commits.
                if ((lockState == (int)RC_LockState.NotLocked
                        || lockState == (int)RC_LockState.LockedByServerOwner
                        || lockState == (int)RC_LockState.LockedByServerMgr) && (lockDeleteState == (int)RC_LockState.LockedByOwner))
                {
                    goto _end;
                }

                // Toggles LockState. NotLocked becomes LockedByMgr, LockedByOwner and
                // LockedByServerOwner swap, and LockedByMgr and LockedByServerMgr swap. Any other
                // value keeps iNewLockState as it stands. For example, LockedByOwner with no
                // delete lock becomes LockedByServerOwner, with LockInServer set to 0.
                switch (lockState)
                {
                    case (int)RC_LockState.NotLocked:
                        iNewLockState = (int)RC_LockState.LockedByMgr;
                        break;
                    case (int)RC_LockState.LockedByOwner:
                        iNewLockState = (int)RC_LockState.LockedByServerOwner;
                        break;
                    case (int)RC_LockState.LockedByMgr:
                        iNewLockState = (int)RC_LockState.LockedByServerMgr;
                        break;

                    case (int)RC_LockState.LockedByServerOwner:
                        iNewLockState = (int)RC_LockState.LockedByOwner;
                        break;
                    case (int)RC_LockState.LockedByServerMgr:
                        iNewLockState = (int)RC_LockState.LockedByMgr;
                        break;

                    default:
                        break;
                }
                MainTable.SetFldValue("LockState", iNewLockState, 0);
                MainTable.SetFldValue("LockInServer", 0, 0);
                if (!MainTable.UpdateByFilter("LockState,LockInServer"))
                {
                    ThrowError(MainTable.ErrInfo);
                }
            _end:
                return CommitTrans(ref iTrans);

            }
            catch (Exception e)
            {
                SetErr("Error in cRepCaseRepo.OpenLock: " + e.Message, ObraVan.CESEnum_ErrType.Customed, "");
                RollbackTrans(ref iTrans);
                return false;
            }
            finally
            {
                EndTrans(iTrans);
            }
        }
        /// <summary>
        /// Maps rcId + "_" + rtId to rcDesc for the records in the csv. For example, "R1,R2" gives
        /// keys such as "R1_T1". An empty input returns an empty dictionary. Errors, including a
        /// duplicate key from Add, are recorded and return null.
        /// </summary>
        public Dictionary<string, string> GetRcDesc(string rcIds)
        {
            try
            {
                Dictionary<string, string> result = new Dictionary<string, string>();
                if (string.IsNullOrEmpty(rcIds))
                {
                    return result;
                }
                ClearValuesAndFilter();
                string[] rcIdArr = rcIds.Split(',');
                // The first id sets the filter and each further id is added to it with
                // AddValue2Filter, so all ids are fetched in one GetList.
                MainTable.SetFilter("RcId", rcIdArr[0]);

                for (int i = 1; i < rcIdArr.Length; i++)
                {
                    MainTable.AddValue2Filter("RcId", rcIdArr[i]);
                }
                if (!MainTable.GetList(false, "rcId,rtId,rcDesc"))
                {
                    ThrowError(MainTable.ErrInfo);
                }

                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    result.Add(MainTable.GetFldValue<string>("rcId", i)+"_"+MainTable.GetFldValue<string>("rtId",i), MainTable.GetFldValue<string>("rcDesc", i));
                }
                return result;
            }
            catch(Exception e)
            {
                SetErr(e);
                return null;
            }
        }
        /// <summary>
        /// Returns false when the login has no openId. Otherwise it counts records of rtId with
        /// state 1 whose OpenId equals the login's openId, and returns whether any exist. Query
        /// errors are recorded and return false.
        /// </summary>
        public bool ExistsRcByOpenId(string rtId)
        {
            if (string.IsNullOrEmpty(st.loginInfo.openId))
            {
                return false;
            }
            try
            {
                string sql = "";
                ObraVan.cESParams dbParam = new ObraVan.cESParams();

                sql = "select count(1) from ES_RepCase where RtId = ? and state = 1 and OpenId=?";
                DBHelper.SetCol(ref dbParam, "RtId", rtId);
                DBHelper.SetCol(ref dbParam, "OpenId", st.loginInfo.openId);
                ObraVan.IESRecordset rs = null;
                try
                {
                    rs = m_oDba.ExecQuery(sql, dbParam);
                    return rs.get_fieldsInt(0) > 0;
                }
                catch (Exception e)
                {
                    SetErr("Error in cRepCaseRepo.ExistsRcByOpenId: " + e.Message, ObraVan.CESEnum_ErrType.Customed, "");
                    return false;
                }
                finally
                {
                    using (rs) { }
                }
            }
            catch (Exception e)
            {
                SetErr(e);
                return false;
            }
        }

        // The name the process engine calls it by.
        internal void qt(string rcId, string rtfIds) => case_deletePic_(rcId, rtfIds);
        /// <summary>
        /// qn, qo and the following one-line members pass their arguments unchanged to the case_
        /// methods above, with the same defaults, so their results and errors are those of the
        /// target method.
        /// </summary>
        internal bool qn(ref cRepCase rcd, bool setOpenState = false, int openUId = 0, string openUName = "") => case_newRc_(ref rcd, setOpenState, openUId, openUName);
        internal bool qo(List<cRepCase> rcd, bool setOpenState = false, int openUId = 0, string openUName = "") => case_newRc_s(rcd, setOpenState, openUId, openUName);
        internal bool qp(cRepCase rcd, bool resetOpenState) => case_updateRc_(rcd, resetOpenState);
        internal void qq(string rcId, string sesId, ref bool owner) => case_checkOwner_(rcId, sesId, ref owner);
        internal void qr(string rcId) => case_deleteRc_(rcId);
        internal void qs(string rtId) => case_delRcByRT_(rtId);
        internal void qu(string kk, string rcId) => case_getFormat2Local_(kk, rcId);
        internal void qv(string kk, string rcId, bool bAppend = false) => case_getFormatFromLocal_(kk, rcId, bAppend);
        internal void qw(string rcIds, bool owner = false) => case_updateOpenLockStates(rcIds, owner);

        /// <summary>
        /// The sub records a form saves with its record (cESM._CaseSave with ifSaveSubCases, which no
        /// caller sets): their definition is not in this tree, so the save is refused.
        /// </summary>
        internal void CreateSubCases(string sId, string rcId, bool isNewCase) => throw new NotSupportedException(nameof(CreateSubCases));
	}	
}
