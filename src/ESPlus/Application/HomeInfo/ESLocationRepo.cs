/*
 * Stores and reads location records in the ES_Location table through the MainTable of the BOSet
 * base, keyed by ExcelServerRCID, RtfId and ExcelServerRN. Init_ declares the table and its fields
 * when the repository is constructed. Each lookup clears earlier values and filters, sets new
 * filters, and loads rows, then copies each row into an ESLocation with GetBO_Item. UpdateLocation
 * writes a location under those three keys, adding a row when none matches and updating otherwise.
 * GetData instead runs its own SQL join and returns the raw recordset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObraVan;

namespace ESPlus.Application.HomeInfo
{
    public partial class ESLocationRepo : BOSet
    {
        public ESLocationRepo()
        {
            Init_();
        }

        protected override void Init_()
        {
            // The three fields passed true below are the same three that UpdateLocation and
            // GetLocation filter on to pick one row.
            SetMainTable("ES_Location", "", "", "", "", "");
            AddFldInMain("ExcelServerRCID", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
                "", 20, true, CESEnum_SysId.none);//语音单号
            AddFldInMain("RtfId", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
                "", 0, true, CESEnum_SysId.none);//cell Id
            AddFldInMain("ExcelServerRN", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
                "", 0, true, CESEnum_SysId.none);//row id
            AddFldInMain("Address", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
                "", 100, false, CESEnum_SysId.none);
            AddFldInMain("RealLat", ESDataTypes.Double, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
                "", 0, false, CESEnum_SysId.none);
            AddFldInMain("RealLon", ESDataTypes.Double, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
                "", 0, false, CESEnum_SysId.none);
            AddFldInMain("Latitude", ESDataTypes.Double, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                0, false, CESEnum_SysId.none);
            AddFldInMain("Longitude", ESDataTypes.Double, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                0, false, CESEnum_SysId.none);
            AddFldInMain("Name",ESDataTypes.String,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
                "",100,false,CESEnum_SysId.none);
        }

        protected override void GetBO_()
        {
        }

        private ESLocation GetBO_Item(int recIdx = 0)
        {
            ESLocation oLocation = new ESLocation();
            oLocation.ExistsInDB = true;//注意是从数据库中读出的对象

            // RtfId and ExcelServerRN are not copied, so an ESLocation returned from here carries
            // only RcId and the location values. recIdx selects which loaded row is read, and
            // single-row lookups use 0.
            oLocation.RcId = MainTable.GetFldValue<string>("ExcelServerRCID", recIdx);
            oLocation.Address = MainTable.GetFldValue<string>("Address", recIdx);
            oLocation.RealLatitude = MainTable.GetFldValue<double>("RealLat", recIdx);
            oLocation.RealLongitude = MainTable.GetFldValue<double>("RealLon", recIdx);
            oLocation.Latitude = MainTable.GetFldValue<double>("Latitude", recIdx);
            oLocation.Longitude = MainTable.GetFldValue<double>("Longitude", recIdx);
            oLocation.Name = MainTable.GetFldValue<string>("Name", recIdx);

            return oLocation;
        }

        protected override void SetBO_()
        {
        }

        private void SetBO_Item(ESLocation locatio,string cellId,int rtfId, int rn, int recIdx = 0)
        {

            // The key fields come from the arguments, not from the object. locatio.RcId is
            // ignored, so cellId decides which row is written.
            MainTable.SetFldValue("ExcelServerRCID", cellId, cellId, recIdx, null, Enum_FldValueState.normal, true,false);
            MainTable.SetFldValue("RtfId", rtfId, rtfId, recIdx, null, Enum_FldValueState.normal,true, false);
            MainTable.SetFldValue("ExcelServerRN", rn, rn, recIdx, null, Enum_FldValueState.normal, true, false);
            MainTable.SetFldValue("Address", locatio.Address, recIdx, false, null, Enum_FldValueState.normal, true, false,true);
            MainTable.SetFldValue("RealLat", locatio.RealLatitude, recIdx, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("RealLon", locatio.RealLongitude, recIdx, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("Latitude", locatio.Latitude, recIdx, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("Longitude", locatio.Longitude, recIdx, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("Name", locatio.Name, recIdx, false, null, Enum_FldValueState.normal, true, false, true);

            return ;
        }

        /// <summary>
        /// 保存语音的地理位置信息，不存在则新增
        /// </summary>
       internal void UpdateLocation(ESLocation locatio, string cellId, int rtfId, int rn = 0)
        { 
            // Clearing first stops filters or values left by an earlier call on this repository
            // from narrowing this lookup.
            ClearValuesAndFilter();
            MainTable.SetFilter("ExcelServerRCID", cellId, "=");
            MainTable.SetFilter("ExcelServerRN",rn, "=");
            MainTable.SetFilter("RtfId", rtfId, "=");
            if (!MainTable.GetOne("", false))
            {
                ThrowError(MainTable.ErrInfo);
            }

            // RecordNum is read before SetBO_Item writes values, because it decides between insert
            // and update. With no match, the values go into record 0 and Add2DB inserts them.
            bool isNew = MainTable.RecordNum == 0;

            SetBO_Item(locatio, cellId, rtfId, rn);

            bool tmpRtn = false;
            if (isNew)
            {
                tmpRtn = MainTable.Add2DB();
            }
            else
            {
                tmpRtn = MainTable.Update2DB();
            }
            // A failed Add2DB or Update2DB is passed to ThrowError with the table's error text;
            // the method itself returns nothing to signal failure.
            if (!tmpRtn)
            {
                ThrowError(MainTable.ErrInfo);
            }

            return ;
        }
       /// <summary>
       /// 根据语音单号取得本语音的地理位置信息
       /// </summary>
       /// <param name="rcId">语音单号</param>
       /// <returns></returns>
       public ESLocation GetLocation(string rcId,int rtfId,int rn,string address)
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("ExcelServerRCID",rcId, "=");
            MainTable.SetFilter("ExcelServerRN", rn, "=");
            MainTable.SetFilter("RtfId", rtfId, "=");
            if (!MainTable.GetOne("", false))
            {
                ThrowError(MainTable.ErrInfo);
            }
            if (MainTable.RecordNum > 0)
            {
                return GetBO_Item();
            }

            //取不到则用地理位置取
            ClearValuesAndFilter();
            // The fallback filters on Address alone, so it can return another entry's row. For
            // example, if rcId A has no row but entry B's row has the same address, B's location
            // comes back, carrying B's RcId.
            MainTable.SetFilter("Address", address, "=");
            if (!MainTable.GetOne("", false))
            {
                ThrowError(MainTable.ErrInfo);
            }
            if (MainTable.RecordNum > 0)
            {
                return GetBO_Item();
            }
            // null only when neither the key lookup nor the address lookup finds a row.
            return null; 
        }
        /// <summary>
        /// 根据语音ID取得地理位置
        /// </summary>
        /// <param name="rcIds">rc1,rc2,rc3</param>
        /// <param name="rtfId">语音绑定的cell类型</param>
        /// <returns></returns>
       public Dictionary<string,ESLocation> GetLocations(string rcIds,int rtfId)
        {
            ClearValuesAndFilter();
            MainTable.SetFilterIn("ExcelServerRCID", rcIds);
            MainTable.SetFilter("RtfId", rtfId, "=");
            if (!MainTable.GetList())
            {
                ThrowError(MainTable.ErrInfo);
            }
            Dictionary<string, ESLocation> list = new Dictionary<string, ESLocation>();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                ESLocation ess = GetBO_Item(i);
                // Rows for one RcId with different ExcelServerRN values share a key, so only the
                // first loaded is kept. For example, rows (A, 0), (A, 1) and (B, 0) give two
                // entries, with A taken from its first row.
                if (!list.ContainsKey(ess.RcId))
                {
                    list.Add(ess.RcId, ess);
                }
            }
            return list; 
        }
        /// <summary>
        /// 取得一个语音的轨迹列表
        /// </summary>
        /// <param name="rcId">语音Id</param>
        /// <returns></returns>
        public List<ESLocation> GetLocations(string rcId)
        {
            ClearValuesAndFilter();
            // Only ExcelServerRCID is filtered, so rows from every RtfId and row number of this
            // entry are returned, one ESLocation each, in load order.
            MainTable.SetFilter("ExcelServerRCID", rcId, "=");
            if (!MainTable.GetList())
            {
                ThrowError(MainTable.ErrInfo);
            }
            List<ESLocation> list = new List<ESLocation>();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                ESLocation ess = GetBO_Item(i);
                list.Add(ess);
            }
            return list;

        }

       /// <summary>
       /// 按模板取得地理位置数据
       /// </summary>
       /// <returns></returns>
       public IESRecordset GetData(string rtId)
       {
           cESParams oParams = new cESParams();
           // rtId is bound to the single ? placeholder in the where clause built below.
           DBHelper.SetCol(ref oParams, "RtId", rtId, ESDataTypes.String);

           try
           {
               AddFldInMain("ExcelServerRCID", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
                   "", 20, true, CESEnum_SysId.none);//语音单号
               AddFldInMain("RtfId", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
                   "", 0, true, CESEnum_SysId.none);//cell Id
               AddFldInMain("ExcelServerRN", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
                   "", 0, true, CESEnum_SysId.none);//row id
               AddFldInMain("Address", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
                   "", 100, false, CESEnum_SysId.none);
               AddFldInMain("RealLat", ESDataTypes.Double, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
                   "", 0, false, CESEnum_SysId.none);
               AddFldInMain("RealLon", ESDataTypes.Double, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
                   "", 0, false, CESEnum_SysId.none);
               AddFldInMain("Latitude", ESDataTypes.Double, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                   0, false, CESEnum_SysId.none);
               AddFldInMain("Longitude", ESDataTypes.Double, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "",
                   0, false, CESEnum_SysId.none);
               AddFldInMain("Name", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id),
               "", 100, false, CESEnum_SysId.none);

               // RtfName joins DtName and FldName with a dot, such as "Orders.Addr". RtfId itself
               // is not selected, so rows carry that name instead of the numeric ID.
               string strSql = "l.ExcelServerRcId,l.ExcelServerRn,rtfs.DtName + '.' + rtfs.FldName as RtfName," +
                   "l.Address,l.RealLat,l.RealLon,l.Latitude,l.Longitude,l.Name";
               string strSql1 = "ES_Location l, ES_v_Rtfs rtfs";
               // The join on RtfId keeps only locations whose field belongs to template rtId;
               // locations with no matching ES_v_Rtfs row are left out.
               string strSql2 = "rtfs.RtId=? and l.RtfId = rtfs.RtfId";
               string sql = "select {0} from {1} where {2}";
               sql = string.Format(sql, strSql, strSql1, strSql2);
               IESRecordset rs =dba.ExecQuery(sql,oParams);

               
               return rs;
           }
           catch (Exception ex)
           {
               // Any exception raised here is recorded through SetErr and turned into a null
               // return rather than passed to the caller.
               SetErr("Error in ESLocation.GetData: " + ex.Message, CESEnum_ErrType.Customed);
               return null;
           }
       }
    }
}
