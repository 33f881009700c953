/*
 * Loads, saves, looks up and deletes data domain records held in ES_DataDomain, and keeps the data
 * fields that use a domain in step with it. Init_, run by the constructor, declares the main table
 * columns and three sub tables: ES_DomainMatch for match patterns, ES_DataField for fields that
 * reference a domain by DataType, and the ES_v_Rtfs view for reference listings. GetDataFromTable
 * and SetFldValues copy between a main-table row and an ESDataDomain, and the lookups clear the
 * shared values and filters before setting their own. Save either assigns a new id and adds the
 * domain, or updates it inside a transaction and then calls UpdateFldType to rename referencing
 * fields and alter their physical columns.
 */
using System;
using ObraVan;

namespace ESFT /// ESDataDomainRepo - 从数据库获取元数据操作
{
    /// <summary>
    /// Error codes used by this repository; can_not_delete_bcz_been_used_by_field is the code
    /// registered with the ES_DataField restricting key in Init_.
    /// </summary>
    enum DomainErr
    {
        Undefined = -1,
        can_not_delete_bcz_been_used_by_field = 4406
    }


    /// <summary>
    /// 数据域 - 基本
    /// </summary>
    public class ESDataDomainRepo:BOSet
    {
        const int DomainErrBase = 4400; // 数据域范围值

        /// <summary>
        /// Declares the schema the base class works with. The column names given here are the ones
        /// GetDataFromTable, SetFldValues and the filters below refer to, so renaming a column
        /// means changing it in all of those places.
        /// </summary>
        protected override void Init_()
        {
            SetMainTable("ES_DataDomain", "ES_v_DataDomain", "", "", "", "");

            AddFldInMain("DomainName", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100, true);
            AddFldInMain("DomainId", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("BaseType", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("InnerType", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
            AddFldInMain("L", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("D", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("Remark", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            AddFldInMain("MatchPattern", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            AddFldInMain("PreDefined", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("CreUId", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("CreUName", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInMain("CreateTime", ESDataTypes.esdtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("UpdUId", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("UpdUName", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInMain("UpdTime", ESDataTypes.esdtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("OtherCanUpd", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("IsIdentity", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("IsUrl", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("FileSizeLimit", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
            AddFldInMain("FileExt", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
            AddFldInMain("Is2dBarcode", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("IsSignature", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
             AddFldInMain("IsOCR", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_DataDomain_IsOCR));
            AddFldInMain("TimeFmt", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("LocType", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("IsMulti", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInMain("IgnoreChar", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
            AddFldInMain("AutoCompress", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            // BeenUsed is read into Used by GetDataFromTable, but SetFldValues never writes it.
            AddFldInMain("BeenUsed", ESDataTypes.esdtInteger, "", "", 0, false, CESEnum_SysId.none, true);

            // 从表ES_DomainMatch
            AddSubTable("ES_DomainMatch", "", "", "", true, BOSet.Enum_SaveAction.add_upd);
            // Each ES_DomainMatch row pairs a domain name with one comma-separated part of its
            // MatchPattern, filled by SetFldValues.
            AddFldInSub("ES_DomainMatch", "DomainName", ESDataTypes.esdtString, "", "", 100, true, CESEnum_SysId.none, false, "", true, "", false);
            AddFldInSub("ES_DomainMatch", "Pattern", ESDataTypes.esdtString, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false);
            AddFldInSub("ES_DomainMatch", "UpdTime", ESDataTypes.esdtDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true , "", false); // 插入、删除均不更新
            // Links ES_DomainMatch.DomainName to the main DomainName, with cascade given for both
            // actions.
            AddFk("ES_DomainMatch", "DomainName", "DomainName", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.cascade);

            // 从表ES_v_DataField
            AddSubTable("ES_DataField", "ES_v_DataField", GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_DataField", "DataType", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100);
            AddFldInSub("ES_DataField", "BaseType", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_DataField", "InnerType", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
            AddFldInSub("ES_DataField", "L", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_DataField", "TabRealName", ESDataTypes.esdtString, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInSub("ES_DataField", "FldRealName", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, true);
            AddFldInSub("ES_DataField", "State", ESDataTypes.esdtInteger, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInSub("ES_DataField", "IsView", ESDataTypes.esdtInteger, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInSub("ES_DataField", "BuiltIn", ESDataTypes.esdtInteger, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInSub("ES_DataField", "DsId", ESDataTypes.esdtInteger, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInSub("ES_DataField", "IsPk", ESDataTypes.esdtInteger, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInSub("ES_DataField", "NotNull", ESDataTypes.esdtInteger, "", "", 0, false, CESEnum_SysId.none, true);
            AddFldInSub("ES_DataField", "UpdTime", ESDataTypes.esdtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id)); // 筛选
            // 数据域的引用限制
            AddRestrictFk("ES_DataField", (int)DomainErr.can_not_delete_bcz_been_used_by_field, "DomainName", "DataType");

            // 从表ES_v_Rtfs
            AddSubTable("ES_v_Rtfs");
            // This view is read only by GetRefInfo, which filters it on DataType.
            AddFldInSub("ES_v_Rtfs", "RtName", ESDataTypes.esdtString);
            AddFldInSub("ES_v_Rtfs", "DtName", ESDataTypes.esdtString);
            AddFldInSub("ES_v_Rtfs", "FldName", ESDataTypes.esdtString);
            AddFldInSub("ES_v_Rtfs", "DataType", ESDataTypes.esdtString);
        }

        /// <summary>
        /// Maps row 0 of the last fetch into m_oData.
        /// </summary>
        protected override void GetBO_()
        {
            m_oData = GetDataFromTable();
        }

        /// <summary>
        /// Builds an ESDataDomain from main-table row i (default 0) after a fetch. Name_0 and
        /// InnerType_0 keep the loaded values, so UpdateFldType can tell a rename or a type change
        /// by comparing them with the edited Name and InnerType. An integer flag becomes true only
        /// when the stored value is exactly 1, so 0, 2 or -1 all read as false.
        /// </summary>
        ESDataDomain GetDataFromTable(int i = 0)
        {
            ESDataDomain oDm = new ESDataDomain();

            // Marks the object as loaded, so Save updates it instead of adding it, unless its Id
            // is 0.
            oDm.ExistsInDB = true;

            oDm.Name = MainTable.GetFldValue<string>("DomainName", i);
            oDm.Name_0 = oDm.Name;
            oDm.Id = MainTable.GetFldValue<int>("DomainId",i);
            oDm.BaseType = (CESEnum_BaseType)MainTable.GetFldValue<int>("BaseType",i);
            oDm.InnerType = MainTable.GetFldValue<string>("InnerType",i);
            oDm.InnerType_0 = oDm.InnerType;
            oDm.DataLen = MainTable.GetFldValue<int>("L",i);
            oDm.DataDec = MainTable.GetFldValue<int>("D",i);
            oDm.Description = MainTable.GetFldValue<string>("Remark",i);
            oDm.MatchPattern = MainTable.GetFldValue<string>("MatchPattern",i);
            oDm.PreDefined = MainTable.GetFldValue<int>("PreDefined",i) == 1;
            oDm.CreUid = MainTable.GetFldValue<int>("CreUId",i);
            oDm.CreUName = MainTable.GetFldValue<string>("CreUName",i);
            oDm.CreTime = MainTable.GetFldValue<DateTime>("CreateTime",i);
            oDm.UpdUid = MainTable.GetFldValue<int>("UpdUId",i);
            oDm.UpdUName = MainTable.GetFldValue<string>("UpdUName",i);
            oDm.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime",i);
            oDm.OtherCanDesign = MainTable.GetFldValue<int>("OtherCanUpd",i) == 1;
            oDm.IsIdentity = MainTable.GetFldValue<int>("IsIdentity",i) == 1;
            oDm.IsUrl = MainTable.GetFldValue<int>("IsUrl",i) == 1;

            oDm.FileSizeLimit = MainTable.GetFldValue<string>("FileSizeLimit",i);
            oDm.FileExt = MainTable.GetFldValue<string>("FileExt",i);
            oDm.Is2dBarcode = MainTable.GetFldValue<int>("Is2dBarcode",i) == 1;
            oDm.IsSignature = MainTable.GetFldValue<int>("IsSignature",i) == 1;
            oDm.IsOCR = MainTable.GetFldValue<int>("IsOCR",i) == 1;
            oDm.TimeFmt = (CESEnum_TimeFmt)MainTable.GetFldValue<int>("TimeFmt",i);
            oDm.LocType = (CESEnum_LocType)MainTable.GetFldValue<int>("LocType",i);
            oDm.IsMulti = MainTable.GetFldValue<int>("IsMulti",i) == 1 ;
            oDm.Used = MainTable.GetFldValue<int>("BeenUsed",i)==1;
            oDm.IgnoreChar = MainTable.GetFldValue<string>("IgnoreChar", i);
            oDm.AutoCompress = MainTable.GetFldValue<int>("AutoCompress", i) == 1;

            return oDm;
        }

        /// <summary>
        /// Writes a domain into main-table row i. Values and filters are cleared first, so any
        /// filter set earlier is dropped. Name and InnerType are passed together with their loaded
        /// values.
        /// </summary>
        void SetFldValues(ESDataDomain oDm, int i=0)
        {
            this.ClearValuesAndFilter();
            MainTable.SetFldValue("DomainName", oDm.Name, oDm.Name_0, i);
            MainTable.SetFldValue("DomainId", oDm.Id, i);
            MainTable.SetFldValue("BaseType", (int)oDm.BaseType, i);
            MainTable.SetFldValue("InnerType", oDm.InnerType,oDm.InnerType_0, i);
            MainTable.SetFldValue("L", oDm.DataLen, i);
            MainTable.SetFldValue("D", oDm.DataDec, i);
            MainTable.SetFldValue("Remark", oDm.Description, i);
            MainTable.SetFldValue("PreDefined", oDm.PreDefined ? 1 : 0, i);
            MainTable.SetFldValue("CreUId", oDm.CreUid, i);
            MainTable.SetFldValue("CreUName", oDm.CreUName, i);
            MainTable.SetFldValue("CreateTime", oDm.CreTime, i);
            MainTable.SetFldValue("UpdUId", oDm.UpdUid, i);
            MainTable.SetFldValue("UpdUName", oDm.UpdUName, i);
            MainTable.SetFldValue("UpdTime", oDm.UpdTime, i);
            MainTable.SetFldValue("OtherCanUpd", oDm.OtherCanDesign?1:0, i);
            MainTable.SetFldValue("IsIdentity", oDm.IsIdentity ? 1 : 0, i);
            MainTable.SetFldValue("IsUrl", oDm.IsUrl ? 1 : 0, i);

            MainTable.SetFldValue("FileSizeLimit", oDm.FileSizeLimit, i);
            MainTable.SetFldValue("FileExt", oDm.FileExt, i);
            MainTable.SetFldValue("Is2dBarcode", oDm.Is2dBarcode ? 1 : 0, i);
            MainTable.SetFldValue("IsSignature", oDm.IsSignature ? 1 : 0, i);
             MainTable.SetFldValue("IsOCR", oDm.IsOCR ? 1 : 0, i);
            MainTable.SetFldValue("TimeFmt", oDm.TimeFmt, i);
            MainTable.SetFldValue("LocType", oDm.LocType, i);
            MainTable.SetFldValue("IsMulti", oDm.IsMulti, i);
            MainTable.SetFldValue("IgnoreChar", oDm.IgnoreChar, i);
            MainTable.SetFldValue("AutoCompress", oDm.AutoCompress ? 1 : 0, i);
            MainTable.SetFldValue("MatchPattern", oDm.MatchPattern, i);

           
            // A non-empty MatchPattern is split on commas into one ES_DomainMatch row per part,
            // each part wrapped in '%'. For example 'abc,x1' gives row 0 '%abc%' and row 1 '%x1%'.
            // An empty pattern writes no match rows.
            if (oDm.MatchPattern != "")
            {
                BOTable tabMat = SubTable("ES_DomainMatch");
                string[] pas = oDm.MatchPattern.Split(new char[]{','});
                for (int ip = 0; ip < pas.Length; ip++)
                {
                    tabMat.SetFldValue("DomainName", oDm.Name, ip);
                    tabMat.SetFldValue("Pattern", "%" + pas[ip] + "%", ip);
                }
            }
            BOTable tabFld = SubTable("ES_DataField");
            

            
        }

        ESDataDomain m_oData = new ESDataDomain();

        // 构造函数
        public ESDataDomainRepo()
            : base()
        {
            // Runs Init_ here so the schema is declared before any other method uses the tables.
            Init_();
        }

        /// <summary>
        /// Sets only DomainName in the main-table values, leaving existing filters in place, and
        /// lets the table perform the uniqueness check.
        /// </summary>
        public bool CheckUnique(string name)
        {
            this.ClearValues();
            MainTable.SetFldValue("DomainName", name);

            return MainTable.CheckUnique();
        }

        // id：返回找到的对象
        public ESDataDomain GetOne(int id)
        {
            // Returns null when no row has this DomainId; otherwise maps row 0.
            this.ClearValuesAndFilter();
            MainTable.SetFilter("DomainId", id);           
            if (!GetOne())
                return null;
            return GetDataFromTable(0);
        }

        // nameOrPattern：根据匹配模式或数据域名称搜索
        // byName：按名字搜索？否则按匹配模式搜索
        // 返回找到的对象
        public ESDataDomain GetOne(string nameOrPattern, bool byName = true)
        {
            this.ClearValuesAndFilter();
            bool sameTab = true;
            if (byName)
            {
                MainTable.SetFilter("DomainName", nameOrPattern);                
            }
            else
            {
                BOTable tabMat = SubTable("ES_DomainMatch");
                // Searches ES_DomainMatch, whose rows hold the '%'-wrapped parts written by
                // SetFldValues, using the 'relike' operator. sameTab is false for the fetch
                // because this filter is on a sub table and not on the main table.
                tabMat.SetFilter("Pattern", nameOrPattern, "relike");
                sameTab = false;
            }

            if (!GetOne(false, "", "", sameTab))
                return null; // 未找到

            return GetDataFromTable(0);
        }

        // x：待保存的数据域
        // 返回是否保存成功
        public bool Save(ref ESDataDomain x)
        {
            bool bStart = false;
            try
            {
                // Predefined domains keep their stored InnerType. For any other domain it is
                // rebuilt from the base type, length, decimals and the connection's DBMS type, so
                // a change to DataLen also changes InnerType, and UpdateFldType then alters the
                // columns.
                if (!x.PreDefined)
                    x.InnerType = DBHelper.TypeSpec(x.BaseType,x.DataLen,x.DataDec, m_oDba.DBMSType);

                // A domain is added when it was never loaded or its Id is 0. For example, a loaded
                // domain whose Id was reset to 0 gets a fresh id and is inserted instead of
                // updated.
                bool bAdd = !x.ExistsInDB || x.Id == 0;
                if (bAdd)
                {
                    
                    // Takes one id from the SysIdDataDomainId sequence before SetFldValues runs,
                    // so DomainId is written with the new value.
                    int id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdDataDomainId, 1);
                    x.Id = id;
                }
                SetFldValues(x);
                
                bool re = false;
                if (bAdd)
                {
                    // The add path calls no BeginTrans here, and UpdateFldType runs only on the
                    // update path.
                    re = Add();
                }
                else
                {
                    // Update and the field changes share one transaction. An early return skips
                    // CommitTrans, and the finally block passes the still-set bStart to EndTrans.
                    BeginTrans(ref bStart);
                    if (!Update())
                        return false;
                    if (!UpdateFldType(x))
                        return false;

                    re = CommitTrans(ref bStart);
                }
                // FinishSave runs only after a successful Add or commit.
                if (re)
                    x.FinishSave();
                return re;
            }
            catch (Exception ex)
            {
                // An exception becomes error text with this prefix, and Save returns false.
                SetErr("Error in DataDomain.Save: " + ex.Message);
                return false;
            }
            finally
            {
                EndTrans(bStart);
            }           
        }

        /// <summary>
        /// Passes a rename or inner type change on to the ES_DataField rows whose DataType is the
        /// old name, then alters the physical columns of those fields. Returns true at once when
        /// neither the name nor the type changed. On failure it records the table's ErrInfo or the
        /// exception, then returns false.
        /// </summary>
        bool UpdateFldType(ESDataDomain x)
        {           
            if (x.InnerType == x.InnerType_0 && x.Name == x.Name_0)
                return true;
            try
            {                
                BOTable tabFld = SubTable("ES_DataField");
                tabFld.ClearValues();
                int i = 0;
                // DataType is set with both the new and the old name and used as the key for
                // Update2DB, which writes the four listed columns with values copied from the
                // domain. For example, renaming 'Amt' to 'Money' retypes the fields whose DataType
                // was 'Amt'.
                tabFld.SetFldValue("DataType", x.Name, x.Name_0, i);
                tabFld.SetFldValue("BaseType", x.BaseType, i);
                tabFld.SetFldValue("InnerType", x.InnerType, i);
                tabFld.SetFldValue("L", x.DataLen, i);
                if (!tabFld.Update2DB(-1, "DataType", "DataType,BaseType,InnerType,L"))
                {
                    SetErr(tabFld.ErrInfo);
                    return false;
                }
                tabFld.ClearValues();
                // The rows were just renamed above, so the fields are found by the new name.
                tabFld.SetFilter("DataType", x.Name);
                // Only physical columns are altered. Built-in fields, view fields, fields whose
                // State is not 1 and fields with a non-zero DsId are left as they are. When the
                // inner type is unchanged (a rename only), the columns already have it.
                tabFld.SetFilter("BuiltIn", 0);
                tabFld.SetFilter("IsView", 0);
                tabFld.SetFilter("State", 1);
                tabFld.SetFilter("DsId", 0);
                if (x.InnerType == x.InnerType_0) return true;
                if (!tabFld.GetList(false, "TabRealName,FldRealName,IsPk"))
                    return false;
                string tabName = "";
                string fldName = "";
                bool isPk = false;
                // Each matching field has its column altered in the base table and in the tables
                // with the '_wi' and '_bak' suffixes, with the primary-key flag passed along.
                for (int j = 0; j < tabFld.RecordNum; j++)
                {
                    tabName = tabFld.GetFldText("TabRealName", j);

                    fldName = tabFld.GetFldText("FldRealName", j); // 无法处理Group的情况，Group的字段名默认用[]括起来了......
                    // A bracketed name loses its first and last characters, so '[Qty]' becomes
                    // 'Qty'. Names that don't start with '[' are left unchanged.
                    if (fldName.StartsWith("["))
                        fldName = fldName.Substring(1, fldName.Length - 2);

                    isPk = tabFld.GetFldValue<int>("IsPk", j) == 1;

                    DBHelper.ModifyFldType(m_oDba, tabName, fldName, fldName, x.InnerType, isPk);
                    DBHelper.ModifyFldType(m_oDba, tabName + "_wi", fldName, fldName, x.InnerType, isPk);
                    DBHelper.ModifyFldType(m_oDba, tabName + "_bak", fldName, fldName, x.InnerType, isPk);
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr(ex);
                return false;
            }
        }
        // name：数据域名称
        // 返回是否删除成功
        public bool Delete(string name)
        {
            // Selects the domain by name and deletes it. Init_ declared a cascade key on
            // ES_DomainMatch and a restricting key on ES_DataField that carries
            // can_not_delete_bcz_been_used_by_field.
            this.ClearValuesAndFilter();
            MainTable.SetFilter("DomainName", name);
            return Delete(true,true,true);
        }

        // name：数据域的名字
        // 返回和数据域关联的字段列表  
        public IESRecordset GetRefInfo(string name)
        {           
            // Clears only the ES_v_Rtfs values and filters. Returns the RtName, DtName and FldName
            // columns of the rows whose DataType equals the domain name, with RtName passed as the
            // last argument.
            BOTable tabRtfs = SubTable("ES_v_Rtfs");
            tabRtfs.ClearValuesAndFilter();
            tabRtfs.SetFilter("DataType", name);           
            IESRecordset ret = tabRtfs.GetRs(true, "RtName,DtName,FldName", "RtName");
            return ret;
        }

        // names：数据域名称，逗号分隔，空表示全部
        // 取多个数据域
        public ESDataDomains GetAll(string names = "")
        {
            ESDataDomains ret = new ESDataDomains();
            this.ClearValuesAndFilter();
            // A null names value is treated like an empty one: no name filter is set.
            if (!string.IsNullOrEmpty(names))
            {
                MainTable.SetFilterIn("DomainName", names);
            }

            // When the login's feature value is below 5, only domains with IsSignature 0 are
            // listed.
            if (m_oConnState.loginInfo.feature < 5) // 没有签名功能，则不显示签名类型
            {
                MainTable.SetFilter("IsSignature", 0);
            }
            // If the fetch fails, MainTable.ErrInfo is stored and null is returned, not an empty
            // collection.
            if (!MainTable.GetList(false, "", "IsIdentity,Predefined desc,BaseType,DomainId"))
            {
                this.SetErr(MainTable.ErrInfo);
                return null;
            }
            // 顺序不变
            ESDataDomain oDm;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                oDm = GetDataFromTable(i);
                // Entries are added in the fetched order, each keyed by its name and id.
                ret.Add(oDm.Name, oDm, oDm.Id);
            }

            return ret;
        }
    }

    /// <summary>
    /// Holds one reference between objects. ObjType defaults to eObjIsDT, the strings default to
    /// empty, and RefType keeps its default value.
    /// </summary>
    class DataRefItem
    {
        public int RefId = 0;
        public Enum_DataRef_ObjType ObjType = Enum_DataRef_ObjType.eObjIsDT;
        public Enum_DataRef_RefType RefType;
        public string ObjName = "";
        public string RefName = "";
        public string SubName = "";
        public string Extra = "";

        public DataRefItem()
        {
        }
    }

    /// <summary>
    /// A typed BOList of DataRefItem that adds no members of its own.
    /// </summary>
    class DataRefList : BOList<DataRefItem>
    {
        public DataRefList()
        {
        }
    }
}
