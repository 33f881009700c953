/*
 * Maps ESBO objects onto the ES_BO table through ReadBO and WriteBO. Save inserts or updates one
 * object and Delete removes rows by ObjId. Both can take another repository's IDBAccessor and join
 * its transaction; in that case neither of them commits, which is left to whoever owns that
 * accessor. WriteBO passes ObjId_0 as the original ObjId, so an update is keyed by the id the row
 * was stored under.
 */
using System;
using ObraVan;
using ESCore.Entity;
namespace ESCore.Controllers.SystemSetting
{
	public class ESBORepo : BOSet
	{
        public ESBORepo()
        {
            Init_();
        }
		protected override void Init_()
		{
			SetMainTable("ES_BO");
            AddFldInMain("ObjId", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), justManEdit: true);
            AddFldInMain("ObjName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), maxLength: 50);
            AddFldInMain("ObjType", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("ClassId", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("OpType", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("ObjNo", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), maxLength:50);
            AddFldInMain("QryOnly", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("CreUId", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("CreUName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), maxLength: 50);
            AddFldInMain("CreTime", ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("UpdUId", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("UpdUName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), maxLength: 50);
            AddFldInMain("UpdTime", ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        }
		/// <summary>
		/// Builds an ESBO from one row of the last read, marked ExistsInDB and with ObjId_0 equal
		/// to ObjId, so Save updates rather than adds it when ObjId is nonzero.
		/// </summary>
		ESBO ReadBO( int row = 0)
		{
			ESBO obj=new ESBO();
			obj.ExistsInDB=true;
            obj.ObjId = MainTable.GetFldValue<int>("ObjId", row);
            obj.ObjName = MainTable.GetFldValue<string>("ObjName", row);
            obj.ObjType = (CESEnum_objType)MainTable.GetFldValue<int>("ObjType", row);
            obj.ClassId = MainTable.GetFldValue<int>("ClassId", row);
            obj.OpType = (CESEnum_opType)MainTable.GetFldValue<int>("OpType", row);
            obj.ObjNo = MainTable.GetFldValue<string>("ObjNo", row);
            obj.QryOnly = MainTable.GetFldValue<int>("QryOnly", row);
            obj.CreTime = MainTable.GetFldValue<DateTime>("CreTime", row);
            obj.CreUid = MainTable.GetFldValue<int>("CreUId", row);
            obj.CreUName= MainTable.GetFldValue<string>("CreUName", row);
            obj.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", row);
            obj.UpdUid = MainTable.GetFldValue<int>("UpdUId", row);
            obj.UpdUName= MainTable.GetFldValue<string>("UpdUName", row);
            obj.ObjId_0 = obj.ObjId;
            return obj;
		}
		void WriteBO(ESBO x)
		{
			// Clears earlier values and loads one object into row 0; ObjId goes in with ObjId_0 as
			// its original value.
			MainTable.ClearValues();
			int row = 0;
            MainTable.SetFldValue("ObjId", x.ObjId, bInitOrigVal: true, origVal: x.ObjId_0);
            MainTable.SetFldValue("ObjName", x.ObjName, row, notClear: true);
            MainTable.SetFldValue("ObjType", x.ObjType, row, notClear: true);
            MainTable.SetFldValue("ClassId", x.ClassId, row, notClear: true);
            MainTable.SetFldValue("OpType", x.OpType, row, notClear: true);
            MainTable.SetFldValue("ObjNo", x.ObjNo, row, notClear: true);
            MainTable.SetFldValue("QryOnly", x.QryOnly, row, notClear: true);
            MainTable.SetFldValue("CreUId", x.CreUid, row, notClear: true);
            MainTable.SetFldValue("CreUName", x.CreUName, row, notClear: true);
            MainTable.SetFldValue("CreTime", x.CreTime, row, notClear: true);
            MainTable.SetFldValue("UpdUId", x.UpdUid, notClear: true);
            MainTable.SetFldValue("UpdUName", x.UpdUName, row, notClear: true);
            MainTable.SetFldValue("UpdTime", x.UpdTime, row, notClear: true);
		}
		public ESBO GetOne(string objId)
		{
            // Filters on ObjId given as a string; returns null both when the read fails and when
            // no row matches.
            ClearValuesAndFilter();
            MainTable.SetFilter("ObjId", objId);
            bool ret = GetOne();
            if(!ret)
            {
                return null;
            }
            if(MainTable.RecordNum == 0)
            {
                return null;
            }
            ESBO bo = ReadBO(0);
            return bo;
		}
		public bool Save(ref ESBO x,IDBAccessor dba = null)
		{
			bool bBeganTrans=false;
			try
			{
                // With dba given, the work joins dba's transaction and the commit below is
                // skipped, leaving it to whoever owns dba.
                if(dba !=null)
                {
                    this.JoinTrans(dba);
                }
				// An object is added when it is not stored or has ObjId 0, and gets a new
				// SysIdObjId id only when ObjId is 0. Example: a new ESBO with ObjId 0 gets a
				// fresh id; a new one with ObjId 25 is inserted as 25; a stored one with ObjId 0
				// is inserted under a new id.
				bool bAdd = !x.ExistsInDB || x.ObjId == 0;
				if(bAdd && x.ObjId==0)
				{
					x.ObjId=DBHelper.GetSysId(m_oDba,CESEnum_SysId.SysIdObjId);
				}
				x.RefreshDesigner_(m_oConnState);
				WriteBO(x);
				bool ret = false;
				BeginTrans(ref bBeganTrans);
				if (bAdd)
				{
					ret = Add();
				}
				else
				{
					ret = Update();
					if (!ret)
					{ return false; }
				}
				if (!ret)
				{ return false; }
                if (dba == null)
                {
                    ret = CommitTrans(ref bBeganTrans);
                }
                // x is marked stored (ObjId_0 = ObjId, ExistsInDB true) once the write succeeds
                // and, without dba, commits; under a joined transaction this happens before the
                // owner commits.
                if (ret) { x.__n517a53d11601961337305597(); }
                return ret;
			}
			catch(Exception ex)
			{
				SetErr("Error in ESObj.Save: " + ex.Message, CESEnum_ErrType.Customed);
				return false;
			}
			finally
			{
				EndTrans(bBeganTrans);
			}
		}
		public bool Delete(int objId,IDBAccessor dba)
		{
			// Joins dba's transaction and neither begins nor commits one here; every row with this
			// ObjId is deleted, and committing is left to the owner of dba.
			JoinTrans(dba);
			MainTable.ClearFilter();
            MainTable.SetFilter("ObjId",objId);
			if (!MainTable.Delete())
			{
				SetErr(MainTable.ErrInfo);
				return false;
			}
			return true;
		}
	}
}
