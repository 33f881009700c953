/*
 * Reads fill-version standards from ES_FillStd and the ES_v_FillStd view into plain StdBase
 * records. Init_ declares the main-table fields and a sub-table of references. GetAll clears
 * earlier filters, sets new ones from a CESType_FilterDropdown and runs one or two list queries.
 * It then copies each fetched row through FillModelByRs into an ESFillStds keyed "K" plus the id.
 * GetRefInfo reads the reference view for one standard. GetNoRefInfo finds unreferenced ids with
 * raw SQL and feeds them back into GetAll as an id filter. Caught exceptions go to SetErr and come
 * back as null.
 */
using System;
using System.Linq;
using ObraVan;
using System.Data.OleDb;

namespace ESCore
{
    /// <summary>
    /// 应用于填报版
    /// </summary>
    public class ESFillStds : BOList< StdBase>
    {
        public ESFillStds() : base() { }
    }

    /// <summary>
    /// 应用于填报版。
    /// </summary>
    public class ESFillStdRepo : BOSet
    {
        public ESFillStdRepo()
            : base()
        {
            // The tables and fields must be declared before any query can run on this repository.
            Init_();
        }
        protected override void Init_()
        {
            SetMainTable("ES_FillStd", "ES_v_FillStd", "", "", "", "");
            AddFldInMain("StdId", ESDataTypes.esInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none);
            AddFldInMain("StdName", ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_FillStd_StdName), "", 100, false);
            AddFldInMain("StdType", ESDataTypes.esInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("BuiltIn", ESDataTypes.esInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("BuiltInId", ESDataTypes.esInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("DsType", ESDataTypes.esInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("DtId", ESDataTypes.esInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("Filter", ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
            AddFldInMain("Expr", ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("CreUId", ESDataTypes.esInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("CreUName", ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_FillStd_CreUName), "", 50);
            AddFldInMain("CreTime", ESDataTypes.esTime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("UpdUId", ESDataTypes.esInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("UpdUName", ESDataTypes.esString, this.GetDisplayName(Enum_DispName.ES_FillStd_UpdUName), "", 50);
            AddFldInMain("UpdTime", ESDataTypes.esTime, this.GetDisplayName(Enum_DispName.ES_FillStd_UpdTime), "");
            AddFldInMain("OtherCanUpd", ESDataTypes.esInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("UseIsNull", ESDataTypes.esInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("ClassId", ESDataTypes.esInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("ClassName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("Path", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("ClassFullName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("Level", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("OrdNum", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("OrdPath", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInMain("DtName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);

            MainTable.AddAk("StdName,StdType");

            // The reference view is a sub-table whose StdId column is the one GetRefInfo filters
            // on.
            AddSubTable("ES_v_StdRef");
            AddFldInSub("ES_v_StdRef", "ObjType", ESDataTypes.esInteger);
            AddFldInSub("ES_v_StdRef", "RtName", ESDataTypes.esString);
            AddFldInSub("ES_v_StdRef", "ObjName", ESDataTypes.esString);
            AddFldInSub("ES_v_StdRef", "StdId", ESDataTypes.esInteger);
        }

        /// <summary>
        /// 从当前Rs往DS中逐条添加记录
        /// </summary>
        /// <param name="rowIndex"></param>
        /// <returns></returns>
        private StdBase FillModelByRs(int rowIndex = 0)
        {
            // Copies the header columns of one fetched row into a new StdBase and marks it stored,
            // with Id_0 and Name_0 equal to the loaded values. BuiltIn and OtherCanDesign are true
            // only for the integer 1, and OtherCanDesign comes from the OtherCanUpd column.
            // DsType, DtId, Filter, Expr and UseIsNull are not copied.
            StdBase dr = new StdBase();
            dr.ExistsInDB = true;
            dr.Id = MainTable.GetFldValue<int>("StdId", rowIndex);
            dr.Id_0 = dr.Id;
            dr.Name = MainTable.GetFldValue<string>("StdName", rowIndex);
            dr.Name_0 = dr.Name;
            dr.StdType = (CESEnum_StdType)MainTable.GetFldValue<int>("StdType", rowIndex);
            dr.BuiltIn = MainTable.GetFldValue<int>("BuiltIn", rowIndex) == 1;
            dr.BuiltInId = MainTable.GetFldValue<int>("BuiltInId", rowIndex);
            dr.CreUid = MainTable.GetFldValue<int>("CreUId", rowIndex);
            dr.CreUName = MainTable.GetFldValue<string>("CreUName", rowIndex);
            dr.CreTime = MainTable.GetFldValue<DateTime>("CreTime", rowIndex);
            dr.UpdUid = MainTable.GetFldValue<int>("UpdUId", rowIndex);
            dr.UpdUName = MainTable.GetFldValue<string>("UpdUName", rowIndex);
            dr.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", rowIndex);
            dr.OtherCanDesign = MainTable.GetFldValue<int>("OtherCanUpd", rowIndex) == 1;
            dr.ClassId = MainTable.GetFldValue<int>("ClassId", rowIndex);
            dr.ClassFullName = MainTable.GetFldValue<string>("ClassFullName", rowIndex);
            dr.DtName = MainTable.GetFldValue<string>("DtName", rowIndex);
            dr.Path = MainTable.GetFldValue<string>("Path", rowIndex);
            return dr;
        }


        /// <summary>
        /// 配合RepoDs是一个输出过滤器。
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public ESFillStds GetAll(CESType_FilterDropdown filter)  
        {
            try
            {
                ESFillStds stds = new ESFillStds();
                // Starts with no filters set, so each call sees only the criteria of its own
                // argument.
                ClearValuesAndFilter();

                if (filter.stdType != CESEnum_StdType.stdNone)
                {
                    // stdNotQry is not compared as itself but becomes StdType <> 6, the same type
                    // GetNoRefInfo leaves out. Any other type uses =, or <> when
                    // StdTypeIsExcludeFilter is set.
                    if (filter.stdType == CESEnum_StdType.stdNotQry)
                    {
                        MainTable.SetFilter("StdType", 6, "<>");
                    }
                    else
                        MainTable.SetFilter("StdType", (int)filter.stdType, (filter.StdTypeIsExcludeFilter == true) ? "<>" : "=");
                }
                // The name must match exactly; an empty name adds no filter.
                if (!String.IsNullOrEmpty(filter.Name))
                {
                    MainTable.SetFilter("StdName", filter.Name, "=");
                }

                //过滤标准Id

                if (!String.IsNullOrEmpty(filter.Id))
                {
                    // A list such as "3,7,9" opens an in filter with 3 and adds 7 and 9. Each part
                    // goes through int.Parse, so an empty part (as in "3,,9" or a trailing comma)
                    // or a non-number throws. The catch below turns that into SetErr and null.
                    string[] arrayfldMaps = filter.Id.Split(',');
                    MainTable.SetFilter("StdId", int.Parse(arrayfldMaps[0]), "in");
                    for (int i = 1; i < arrayfldMaps.Length; i++)
                    {
                        MainTable.AddValue2Filter("StdId", int.Parse(arrayfldMaps[i]));
                    }
                }

                //过滤标准类型
                if (!String.IsNullOrEmpty(filter.StdTypes))
                {
                    // Same pattern for a comma list of type numbers, on the same StdType column
                    // the stdType filter above may already use.
                    string[] arrayfldMaps = filter.StdTypes.Split(',');
                    MainTable.SetFilter("StdType", int.Parse(arrayfldMaps[0]), "in");
                    for (int i = 1; i < arrayfldMaps.Length; i++)
                    {
                        MainTable.AddValue2Filter("StdType", int.Parse(arrayfldMaps[i]));
                    }
                }

                if (filter.DesignerId == 0)//这个条件下只查询系统标准，不管是否有可定制的。实际发现，合同填报中设计矢量图基础指标传送失败，
                                            //究其原因就是预警指标用户标准中无系统标准。所以将这个条件加上。20140420
                {
                    // A failed GetList returns null without a SetErr call here.
                    if (!GetList()) return null;
                }
                else
                {
                    // With a designer, the first query returns only standards marked OtherCanUpd =
                    // 1.
                    MainTable.SetFilter("OtherCanUpd", 1, "=");
                    if (!GetList()) return null;
                }


                //2008/3/15:union all有些问题所以不再使用
                if (filter.DesignerId != 0)
                {
                    // Second query, for the designer's own standards that others cannot edit.
                    // OtherCanUpd switches to 0 and CreUId is added, while the type, name and id
                    // filters stay. The rows read below are whatever MainTable holds after this
                    // call.
                    MainTable.SetFilter("OtherCanUpd", 0, "=");
                    MainTable.SetFilter("CreUId", filter.DesignerId, "=");
                    if (!GetList(true, true)) return null;
                }

                StdBase std = null;
                // Every row in MainTable becomes a StdBase keyed "K" plus its id; for example, id
                // 12 goes under "K12".
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    std = this.FillModelByRs(i);
                    stds.Add("K" + std.Id.ToString(), std, std.Id);
                }
                return stds;
            }
            catch (System.Exception ex)
            {
                // Errors are recorded, not rethrown; null tells the caller to read the error,
                // while an empty list means nothing matched.
                SetErr("Error in ESFillStdRepo.GetAll: " + ex.Message, CESEnum_ErrType.Customed, "");
                return null;
            }
        }

        /// <summary>
        /// 获取标准引用信息
        /// </summary>
        /// <param name="stdId"></param>
        /// <returns></returns>
        public IESRecordset GetRefInfo(int stdId)
        {
            // Clears earlier values on the reference sub-table and limits it to one standard. The
            // raw recordset is returned, or null after SetErr if reading fails.
            BOTable bo = SubTable("ES_v_StdRef");
            bo.ClearValuesAndFilter();
            bo.SetFilter("StdId", stdId, "=");
            IESRecordset ds = null;
            try
            {
                ds = bo.GetRs();
            }
            catch (System.Exception ex)
            {
                SetErr("Error in ESFillStdRepo.getRefInfo: " + ex.Message, CESEnum_ErrType.Customed, "");
                return null;
            }
            return ds;
        }

        /// <summary>
        /// 获取不存在引用的标准
        /// </summary>
        /// <returns></returns>
        public ESFillStds GetNoRefInfo(CESEnum_StdType stdType)
        {
            // Selects ids of standards that no row in the tables listed below refers to, that are
            // not built in and not of type 6. When a type is given, its enum integer value is
            // appended as a further condition.
            string sql = "select StdId from ES_FillStd where not exists (select 1 from es_rtfs where es_rtfs.StdId = ES_FillStd.StdId) ";
            sql = sql + " and not exists (select 1 from ES_RTF_STD join es_rtfs on ES_RTF_STD.rtfId = es_rtfs.rtfId and ES_FillStd.StdId = ES_RTF_STD.StdId) ";
            // Here a standard counts as referenced when an ES_StdFld row has TreeId equal to its
            // id and not 0, and that row's own StdId exists in ES_FillStd.
            sql = sql + " and not exists (select 1 from ES_StdFld join ES_FillStd fillStd on fillStd.StdId = ES_StdFld.StdId and ES_StdFld.TreeId = ES_FillStd.StdId and ES_StdFld.TreeId <> 0) ";
            sql = sql + " and not exists (select 1 from ES_UserAddPropSetting where ES_FillStd.StdId = ES_UserAddPropSetting.StdId) ";
            sql = sql + " and not exists (select 1 from ES_DeptAddPropSetting where ES_FillStd.StdId = ES_DeptAddPropSetting.StdId) ";
            sql = sql + " and not exists (select 1 from ES_WordParam where ES_WordParam.StdId = ES_FillStd.StdId ) ";
            sql = sql + " and builtin<>1 and stdtype<>6 ";
            if(stdType != CESEnum_StdType.stdNone)
            {
                sql = sql + " and StdType = " + ((int)stdType).ToString();
            }

            IESRecordset ds = null;
            string ids = "";
            try
            {
                ds = m_oDba.ExecQuery(sql);
                ids = "";
                // f_appItemToList gathers the ids into one string that GetAll splits on commas, so
                // the result must stay a comma list.
                while (!ds.eof)
                {
                    Pubfunc.f_appItemToList(ds.get_fieldsInt(0).ToString(), ref ids);
                    ds.MoveNext();
                }
                // When there are no unreferenced standards this returns an empty list rather than
                // null, so null still means an error.
                if (string.IsNullOrEmpty(ids))
                {
                    return new ESFillStds();
                }
                else
                {
                    // Only Id is set and DesignerId stays 0, so GetAll runs its single query with
                    // the id filter; the type condition is already in the SQL.
                    CESType_FilterDropdown f = new CESType_FilterDropdown();
                    f.Id = ids;
                    return GetAll(f);
                }
            }
            catch (System.Exception ex)
            {
                // Covers failures of the SQL run and the reading loop; GetAll handles its own
                // errors and also returns null for them.
                SetErr("Error in ESFillStdRepo.GetNoRefInfo: " + ex.Message, CESEnum_ErrType.Customed, "");
                return null;
            }
        }
    }
}
