/*
 * Maps a data-table definition (ESDBTableWord and its ESDBFieldWord fields) to and from a BOSet
 * record set. The main table is ES_DataTable, read through ES_v_DataTable, and its sub tables hold
 * fields, design ACLs, index rows, references, Rtts views and word standards, all declared once in
 * Init_. Reads set filters on the shared record set and load the main table plus the sub tables
 * asked for; ReadTable then turns each main row into an object, and ReadFields and ReadRtInfo pick
 * out the loaded sub-table rows with the matching DtId. Saves go the other way: Save draws an id,
 * WriteRecords copies the object into the record set, and Add or Update runs in a transaction with
 * UpdateFlds, which saves fields through ESDBFieldWordRepo and deletes stored fields no longer on
 * the object. Because every method shares one record set, the public entry points clear values and
 * filters before they use it, and FillStdInfo and FromXml_Std carry standard definitions out to
 * and in from XML.
 */
using System;
using System.Linq;
using ObraVan;
using System.Data.SqlTypes;
using System.Xml;

namespace ESCore3
{
    /// <summary>
    /// Repository for table definitions; the schema and foreign keys built in Init_ decide what the
    /// inherited BOSet load, add, update and delete calls read and write.
    /// </summary>
    public class ESDBTableWordRepo:BOSet
    {
        /// <summary>
        /// The schema must be registered before any load or save, so the constructor runs Init_ at
        /// once.
        /// </summary>
        public ESDBTableWordRepo()
        {
           this.Init_();
        }

        /// <summary>
        /// Registers the main table and its columns, an alternate key on DtName, the sub tables
        /// with their columns, and the foreign keys linking them. ReadTable, ReadFields,
        /// WriteRecords and the filters in GetAll all refer to these column names, so a rename here
        /// must be matched there.
        /// </summary>
        protected override void Init_()
        {
           // The first name is the table written to and the second the view read from; the four
           // empty strings leave the remaining settings empty.
           this.SetMainTable("ES_DataTable" ,"ES_v_DataTable","","","","");
           // 定义主索引记录集字段（与ES_DataTable表一致）
                this.AddFldInMain("DtId", ObraVan.ESDataTypes.ESInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "" , 0, true);
                // DtId, declared just above with the key flag set, is the primary key; DsId is
                // filtered in GetAll, where the user case asks for 0 and the attached case for a
                // non-zero value.
                this.AddFldInMain("DsId", ObraVan.ESDataTypes.ESInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "" , 0);
                this.AddFldInMain("DtName", ObraVan.ESDataTypes.ESString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "" , 200);
                // State holds 1 for a table that has been created: ReadTable maps 1 to Created,
                // WriteRecords writes Created back as 1 or 0, and GetAll's createdOnly filter
                // tests State = 1.
                this.AddFldInMain("State", ObraVan.ESDataTypes.ESInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "" , 0);
                this.AddFldInMain("CreDate", ObraVan.ESDataTypes.ESDateTime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "" , 0);
                this.AddFldInMain("RealName", ObraVan.ESDataTypes.ESString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "" , 256);
                this.AddFldInMain("Schem", ObraVan.ESDataTypes.ESString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "" , 256);
                this.AddFldInMain("Catalog", ObraVan.ESDataTypes.ESString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "" , 500);
                this.AddFldInMain("RefName", ObraVan.ESDataTypes.ESString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "" , 256);
                this.AddFldInMain("IsView", ObraVan.ESDataTypes.ESInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "" , 0);
                this.AddFldInMain("IfReadOnly", ObraVan.ESDataTypes.ESInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "" , 0);
                this.AddFldInMain("IfCanMap", ObraVan.ESDataTypes.ESInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "" , 0);
                this.AddFldInMain("BuiltIn", ObraVan.ESDataTypes.ESInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "" , 0);
                this.AddFldInMain("CreUId", ObraVan.ESDataTypes.ESInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "" , 0);
                this.AddFldInMain("CreUName", ObraVan.ESDataTypes.ESString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "" , 50);
                this.AddFldInMain("UpdUId", ObraVan.ESDataTypes.ESInteger, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "" , 0);
                this.AddFldInMain("UpdUName", ObraVan.ESDataTypes.ESString, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "" , 50);
                this.AddFldInMain("UpdTime", ObraVan.ESDataTypes.ESDateTime, this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "" , 0);
                // FDsId, FDsName, DbmsType, SupportTrans and Path pass an empty display name and a
                // final true flag. WriteRecords never sets them, while FDsName is used as a filter
                // in GetAll and Path is read into ViewClassPath.
                this.AddFldInMain("FDsId", ObraVan.ESDataTypes.ESInteger, "", "" , 0,false,CESEnum_SysId.none,true);
                this.AddFldInMain("FDsName", ObraVan.ESDataTypes.ESString, "", "" , 0,false,CESEnum_SysId.none,true);
                this.AddFldInMain("DbmsType", ObraVan.ESDataTypes.ESInteger, "", "" , 0,false,CESEnum_SysId.none,true);
                 this.AddFldInMain("SupportTrans" ,ObraVan.ESDataTypes.ESInteger,"","" ,0,false,CESEnum_SysId.none,true);
                    this.AddFldInMain("Path" ,ObraVan.ESDataTypes.ESString,"","" , 0,false,CESEnum_SysId.none,true);
// 定义备用索引关系
            this.MainTable.AddAk("DtName" ,0); 
// 定义从属表
		this.AddSubTable("ES_DataField" ,"ES_v_DataField" ,"","" ,true , Enum_SaveAction.none , Enum_RelaType.One2Many ,"" ,"DtId,FldNo"); 
// 定义子表记录集字段（与ES_DataField表一致）
		this.AddFldInSub("ES_DataField" ,"FldId" ,ObraVan.ESDataTypes.ESInteger ,this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id) ,"" ,0 ,true ,CESEnum_SysId.SysIdFldId);
		// FldId, declared just above, is the key of this sub table and is tied to the SysIdFldId
		// id series, the same series UpdateFlds draws from for fields whose Id is 0; UpdateFlds
		// writes the fields through ESDBFieldWordRepo.
		this.AddFldInSub("ES_DataField" ,"DataType" ,ObraVan.ESDataTypes.ESString ,this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id) ,"" ,100);
		this.AddFldInSub("ES_DataField" ,"DtId" ,ObraVan.ESDataTypes.ESInteger ,this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id) ,"" ,0);
		this.AddFldInSub("ES_DataField" ,"FldName" ,ObraVan.ESDataTypes.ESString ,this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id) ,"" ,100);
		// FldNo is the column GetFlds_ sorts on when it reloads the fields of one table.
		this.AddFldInSub("ES_DataField" ,"FldNo" ,ObraVan.ESDataTypes.ESInteger ,this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id) ,"" ,0);
		this.AddFldInSub("ES_DataField" ,"BaseType" ,ObraVan.ESDataTypes.ESInteger ,this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id) ,"" ,0);
		this.AddFldInSub("ES_DataField" ,"InnerType" ,ObraVan.ESDataTypes.ESString ,this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id) ,"" ,20);
		this.AddFldInSub("ES_DataField" ,"IsIdentity" ,ObraVan.ESDataTypes.ESInteger ,this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id) ,"" ,0);
		this.AddFldInSub("ES_DataField" ,"NotNull" ,ObraVan.ESDataTypes.ESInteger ,this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id) ,"" ,0);
		this.AddFldInSub("ES_DataField" ,"RealName" ,ObraVan.ESDataTypes.ESString ,this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id) ,"" ,200);
		this.AddFldInSub("ES_DataField" ,"IfPk" ,ObraVan.ESDataTypes.ESInteger ,this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id) ,"" ,0);
		this.AddFldInSub("ES_DataField" ,"IdxId" ,ObraVan.ESDataTypes.ESInteger ,this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id) ,"" ,0);
		this.AddFldInSub("ES_DataField" ,"PicType" ,ObraVan.ESDataTypes.ESString ,this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id) ,"" ,8);
		// L, like the other columns here, is copied one to one by ReadFields and WriteRecords.
		this.AddFldInSub("ES_DataField" ,"L" ,ObraVan.ESDataTypes.ESInteger ,this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id) ,"" ,0);
		this.AddFldInSub("ES_DataField" ,"Expr" ,ObraVan.ESDataTypes.ESString ,this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id) ,"" ,1000);
		this.AddFldInSub("ES_DataField" ,"UpdTime" ,ObraVan.ESDataTypes.ESDateTime ,this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id) ,"" ,0);
		// DtName and FldFullName carry the final true flag; neither WriteRecords nor ReadFields
		// touches them.
		this.AddFldInSub("ES_DataField" ,"DtName" ,ObraVan.ESDataTypes.ESString ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,true);
		this.AddFldInSub("ES_DataField" ,"FldFullName" ,ObraVan.ESDataTypes.ESString ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,true);
// 定义外键
		this.AddFk("ES_DataField" ,"DtId" ,"DtId" ,Enum_DelAction.cascade ,Enum_DelAction.none);
		// The design ACL sub table uses Enum_SaveAction.add_upd, unlike the field sub table; its
		// rows come from the object's Acl list, which WriteRecords appends after any rows already
		// present.
		this.AddSubTable("ES_DtDesignAcl" ,"" ,"","" ,true , Enum_SaveAction.add_upd , Enum_RelaType.One2Many); 
// 定义子表记录集字段（与ES_DtDesignAcl表一致）
		this.AddFldInSub("ES_DtDesignAcl" ,"UserId" ,ObraVan.ESDataTypes.ESInteger ,"" ,"" ,0 ,true ,CESEnum_SysId.none ,false ,"" ,true );
		// UserId and DtId both pass true for the key flag, so an ACL row is identified by the
		// pair; the foreign key below declares cascade as its first delete action.
		this.AddFldInSub("ES_DtDesignAcl" ,"DtId" ,ObraVan.ESDataTypes.ESInteger ,"" ,"" ,0 ,true ,CESEnum_SysId.none ,false ,"" ,true );
		this.AddFldInSub("ES_DtDesignAcl" ,"Qry" ,ObraVan.ESDataTypes.ESInteger ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,false ,"" ,true );
		this.AddFldInSub("ES_DtDesignAcl" ,"ReWrite" ,ObraVan.ESDataTypes.ESInteger ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,false ,"" ,true );
		this.AddFldInSub("ES_DtDesignAcl" ,"Map" ,ObraVan.ESDataTypes.ESInteger ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,false ,"" ,true );
		this.AddFldInSub("ES_DtDesignAcl" ,"UpdTime" ,ObraVan.ESDataTypes.ESDateTime ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,false ,"" ,true );
// 定义外键
		this.AddFk("ES_DtDesignAcl" ,"DtId" ,"DtId" ,Enum_DelAction.cascade ,Enum_DelAction.none );
		// The index sub table declares only its DtId column, which is the column its cascade
		// foreign key to the main row needs.
		this.AddSubTable("ES_IdxTable" ,"" ,"","" ,false , Enum_SaveAction.none , Enum_RelaType.One2Many); 
// 定义子表记录集字段（与ES_IdxTable表一致）
		this.AddFldInSub("ES_IdxTable" ,"DtId" ,ObraVan.ESDataTypes.ESInteger ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,false ,"" ,true );
// 定义外键
		this.AddFk("ES_IdxTable" ,"DtId" ,"DtId" ,Enum_DelAction.cascade ,Enum_DelAction.none );
		// The reference view links to the main table through ObjId rather than DtId, and its
		// foreign key declares restrict instead of cascade.
		this.AddSubTable("ES_v_DataTableRef" ,"" ,"","" ,false , Enum_SaveAction.none , Enum_RelaType.One2Many); 
// 定义子表记录集字段（与ES_v_DataTableRef表一致）
		this.AddFldInSub("ES_v_DataTableRef" ,"ObjId" ,ObraVan.ESDataTypes.ESInteger ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,false ,"" ,true );
		this.AddFldInSub("ES_v_DataTableRef" ,"RefType" ,ObraVan.ESDataTypes.ESInteger ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,false ,"" ,true );
		this.AddFldInSub("ES_v_DataTableRef" ,"RefId" ,ObraVan.ESDataTypes.ESInteger ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,false ,"" ,true );
		this.AddFldInSub("ES_v_DataTableRef" ,"RefName" ,ObraVan.ESDataTypes.ESInteger ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,false ,"" ,true );
		this.AddFldInSub("ES_v_DataTableRef" ,"RtId" ,ObraVan.ESDataTypes.ESString ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,false ,"" ,true );
		this.AddFldInSub("ES_v_DataTableRef" ,"RtName" ,ObraVan.ESDataTypes.ESString ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,false ,"" ,true );
// 定义外键
		this.AddFk("ES_v_DataTableRef" ,"DtId" ,"ObjId" ,Enum_DelAction.restrict ,Enum_DelAction.none);
		// ES_v_Rtts is loaded by LoadOne and GetAll when withRts is true; ReadRtInfo joins its
		// RtId and RtName values, and GetAll's rtId filter is set on this sub table.
		this.AddSubTable("ES_v_Rtts" ,"" ,"","" ,false , Enum_SaveAction.none , Enum_RelaType.One2Many); 
// 定义子表记录集字段（与ES_v_Rtts表一致）
		this.AddFldInSub("ES_v_Rtts" ,"DtId" ,ObraVan.ESDataTypes.ESInteger ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,false ,"" ,true );
		this.AddFldInSub("ES_v_Rtts" ,"RtId" ,ObraVan.ESDataTypes.ESString ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,false ,"" ,true );
		this.AddFldInSub("ES_v_Rtts" ,"RtName" ,ObraVan.ESDataTypes.ESString ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,false ,"" ,true );
// 定义外键
		this.AddFk("ES_v_Rtts" ,"DtId" ,"DtId" ,Enum_DelAction.none ,Enum_DelAction.none );
		// This view pairs two tables through a shared RtId; its foreign key matches the main DtId
		// against DtId1.
		this.AddSubTable("ES_v_DtOnSameRt" ,"" ,"","" ,false , Enum_SaveAction.none , Enum_RelaType.One2Many); 
// 定义子表记录集字段（与ES_v_DtOnSameRt表一致）
		this.AddFldInSub("ES_v_DtOnSameRt" ,"RtId" ,ObraVan.ESDataTypes.ESString ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,false ,"" ,true );
		this.AddFldInSub("ES_v_DtOnSameRt" ,"DtId1" ,ObraVan.ESDataTypes.ESInteger ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,false ,"" ,true );
		this.AddFldInSub("ES_v_DtOnSameRt" ,"DtName1" ,ObraVan.ESDataTypes.ESString ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,false ,"" ,true );
		this.AddFldInSub("ES_v_DtOnSameRt" ,"State1" ,ObraVan.ESDataTypes.ESInteger ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,false ,"" ,true );
		this.AddFldInSub("ES_v_DtOnSameRt" ,"DtId2" ,ObraVan.ESDataTypes.ESInteger ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,false ,"" ,true );
		this.AddFldInSub("ES_v_DtOnSameRt" ,"DtName2" ,ObraVan.ESDataTypes.ESString ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,false ,"" ,true );
		this.AddFldInSub("ES_v_DtOnSameRt" ,"State2" ,ObraVan.ESDataTypes.ESInteger ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,false ,"" ,true );
// 定义外键
		this.AddFk("ES_v_DtOnSameRt" ,"DtId" ,"DtId1" ,Enum_DelAction.none ,Enum_DelAction.none);
		// The ACL view adds a Dgn column beside the columns of ES_DtDesignAcl; UserId and DtId are
		// declared as its key.
		this.AddSubTable("ES_v_DtDesignAcl" ,"" ,"","" ,false , Enum_SaveAction.none , Enum_RelaType.One2Many); 
// 定义子表记录集字段（与ES_v_DtDesignAcl表一致）
		this.AddFldInSub("ES_v_DtDesignAcl" ,"UserId" ,ObraVan.ESDataTypes.ESInteger ,this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id) ,"" ,0 ,true );
		this.AddFldInSub("ES_v_DtDesignAcl" ,"DtId" ,ObraVan.ESDataTypes.ESInteger ,this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id) ,"" ,0 ,true );
		this.AddFldInSub("ES_v_DtDesignAcl" ,"Qry" ,ObraVan.ESDataTypes.ESInteger ,this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id) ,"" ,0);
		this.AddFldInSub("ES_v_DtDesignAcl" ,"Rewrite" ,ObraVan.ESDataTypes.ESInteger ,this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id) ,"" ,0);
		this.AddFldInSub("ES_v_DtDesignAcl" ,"Map" ,ObraVan.ESDataTypes.ESInteger ,this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id) ,"" ,0);
		this.AddFldInSub("ES_v_DtDesignAcl" ,"Dgn" ,ObraVan.ESDataTypes.ESInteger ,this.GetDisplayName(Enum_DispName.ES_HomeInfo_Id) ,"" ,0);
// 定义外键
		this.AddFk("ES_v_DtDesignAcl" ,"DtId" ,"DtId" ,Enum_DelAction.none ,Enum_DelAction.none );
		// ES_WordStd is declared One2One and read through ES_v_WordStd; its foreign key, declared
		// last, points at ES_DataField by FldId rather than at the main table, and ReadFields
		// copies a matching row onto each field.
		this.AddSubTable("ES_WordStd" ,"ES_v_WordStd","","" ,false , Enum_SaveAction.none , Enum_RelaType.One2One); 
// 定义子表记录集字段（与ES_WordStd表一致）
		this.AddFldInSub("ES_WordStd" ,"FldId" ,ObraVan.ESDataTypes.ESInteger ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,false ,"" ,true);
		// ReadFields copies StdId, StdName, StdType and ListFill from this sub table; UpdTime is
		// the only column here without the trailing flags.
		this.AddFldInSub("ES_WordStd" ,"StdId" ,ObraVan.ESDataTypes.ESInteger ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,false ,"" ,true);
		this.AddFldInSub("ES_WordStd" ,"StdName" ,ObraVan.ESDataTypes.ESString ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,true ,"" ,true);
		this.AddFldInSub("ES_WordStd" ,"StdType" ,ObraVan.ESDataTypes.ESInteger ,"" ,"" ,0 ,false ,CESEnum_SysId.none ,true ,"" ,true);
		this.AddFldInSub("ES_WordStd" ,"ListFill" ,ObraVan.ESDataTypes.ESString ,"" ,"" ,4000 ,false ,CESEnum_SysId.none ,false ,"" ,true);
      this.AddFldInSub("ES_WordStd" ,"UpdTime" ,ObraVan.ESDataTypes.ESDateTime ,"" ,"" ,0 ,false);
// 定义外键
	   this.AddFk("ES_DataField" ,"ES_WordStd" ,"FldId" ,"FldId" ,Enum_DelAction.cascade ,Enum_DelAction.none );
        }

        /// <summary>
        /// Builds one object from row i of the already loaded main table. Each Id and Name is also
        /// copied into its _0 twin, which WriteRecords later passes to SetFldValue beside the
        /// current value, so the record set receives both the current and the loaded value. Integer
        /// flags become booleans only when they equal 1, so 0, 2 or any other value reads as false.
        /// ExistsInDB is set because the row came from the database.
        /// </summary>
        private ESDBTableWord ReadTable(int i = 0)
        {
            ESDBTableWord o = new ESDBTableWord();
            o.ExistsInDB = true;
            o.Id = this.MainTable.GetFldValue<int>("DtId", i);
            o.Id_0 = o.Id;
            o.Name = this.MainTable.GetFldValue<string>("DtName", i);
            o.Name_0 = o.Name;
            o.Created = (this.MainTable.GetFldValue<int>("State", i) == 1);
            o.CreTime = this.MainTable.GetFldValue<DateTime>("CreDate", i);
            o.RealName = this.MainTable.GetFldValue<string>("RealName", i);
            o.IsView = (this.MainTable.GetFldValue<int>("IsView", i) == 1);
           o.ReadOnly = (this.MainTable.GetFldValue<int>("IfReadOnly", i) == 1);
            o.CanMap = (this.MainTable.GetFldValue<int>("IfCanMap", i) == 1);
            o.BuiltIn = (this.MainTable.GetFldValue<int>("BuiltIn", i) == 1);
            o.CreUid = this.MainTable.GetFldValue<int>("CreUId", i);
            o.CreUName = this.MainTable.GetFldValue<string>("CreUName", i);
            o.UpdUid = this.MainTable.GetFldValue<int>("UpdUId", i);
            o.UpdUName = this.MainTable.GetFldValue<string>("UpdUName", i);
            o.UpdTime = this.MainTable.GetFldValue<DateTime>("UpdTime", i);
            o.ViewClassPath = this.MainTable.GetFldValue<string>("Path", i);

            // The field list and the Rt strings come only from rows the preceding load placed in
            // the ES_DataField, ES_WordStd and ES_v_Rtts sub tables; when a load did not request
            // those sub tables, these lists are built from whatever rows the sub tables hold.
            this.ReadFields(ref o); 
            this.ReadRtInfo(ref o);//fill dependent rt info

            return o;
        }

        /// <summary>
        /// Rebuilds dtm.Fields, in row order, from the loaded ES_DataField rows whose DtId equals
        /// dtm.Id. GetAll may load fields for many tables at once, which is why each row is checked
        /// against the table id. For every field, ES_WordStd is scanned from its first row, so the
        /// work grows with fields times standard rows.
        /// </summary>
        private void ReadFields(ref ESDBTableWord dtm)
        {
            dtm.Fields.Clear();
            ESDBFieldWord o;
            BOTable t = this.SubTable("ES_DataField");
            BOTable wst = this.SubTable("ES_WordStd");

            for (int i = 0; i < t.RecordNum; i++)
            {
                if (t.GetFldValue<int>("DtId", i) == dtm.Id)
                {
                    o = new ESDBFieldWord();  
                    o.DtId = t.GetFldValue<int>("DtId", i);
                    o.Id = t.GetFldValue<int>("FldId", i);
                    o.Id_0 = o.Id;
                    o.Name = t.GetFldValue<string>("FldName", i);
                    o.Name_0 = o.Name;
                    o.RealName = t.GetFldValue<string>("RealName", i);
                    o.No = t.GetFldValue<int>("FldNo", i);
                    o.DataType = t.GetFldValue<string>("DataType", i);
                    o.BaseType = (CESEnum_BaseType)t.GetFldValue<int>("BaseType", i);
                    o.InnerType = t.GetFldValue<string>("InnerType", i);
                    o.InnerType_0 = o.InnerType;
                    o.IsIdentity = (t.GetFldValue<int>("IsIdentity",i) == 1);
                    o.NotNull = (t.GetFldValue<int>("NotNull",i) == 1);
                    o.IsPk = (t.GetFldValue<int>("IfPk",i) == 1);
                    o.IsPk_0 = o.IsPk;
                    o.PicType = t.GetFldValue<string>("PicType", i);
                    o.L = t.GetFldValue<int>("L", i);
                    o.Expr = t.GetFldValue<string>("Expr", i);
                    // ExistsInDB marks the field as loaded; UpdateFlds checks it when newOnly is
                    // set and skips the field.
                    o.ExistsInDB = true;
                    // Only the first ES_WordStd row with this FldId is used; with none, StdId and
                    // the other standard properties keep what a new ESDBFieldWord holds.
                    for (int j = 0; j < wst.RecordNum; j++)
                    {
                        if (wst.GetFldValue<int>("FldId", j) == o.Id)
                        {
                            o.StdId = wst.GetFldValue<int>("StdId", j);
                            o.StdName = wst.GetFldValue<string>("StdName", j);
                            o.StdType =(CESEnum_StdType )wst.GetFldValue<int>("StdType", j);
                            o.ListFill = wst.GetFldValue<string>("ListFill", j);
                            break;
                        }
                    }
                    // The collection is keyed by both name and id; FillStdInfo and
                    // DescribeListFill later look fields up by id, FromXml_Std by name.
                    dtm.Fields.Add(o.Name, o,o.Id); 
                }
            }
        }

        /// <summary>
        /// Joins the RtId and RtName values of the loaded ES_v_Rtts rows for this table into two
        /// comma lists in row order. Each value is added with a leading comma and the first
        /// character is cut off at the end: for rows with RtId R1 and R2 the string grows to ",R1",
        /// then ",R1,R2", and ends as "R1,R2". With no matching rows both lists stay empty strings.
        /// </summary>
        private void ReadRtInfo(ref ESDBTableWord dtm)
        {
            var t = this.SubTable("ES_v_Rtts");
            dtm.MapByRtIds = "";
            dtm.MapByRtNames = "";
            for (int i = 0; i < t.RecordNum; i++)
            {
                if (t.GetFldValue<int>("DtId", i) == dtm.Id)
                {
                    dtm.MapByRtIds += ',' + t.GetFldText("RtId", i);
                    dtm.MapByRtNames += ',' + t.GetFldText("RtName", i);
                }
            }
            // Only the id list is tested; both lists gain one entry per matching row, so the name
            // list has its leading comma whenever the id list does.
            if (!string.IsNullOrEmpty(dtm.MapByRtIds))
            {
                dtm.MapByRtIds = dtm.MapByRtIds.Substring(1);
                dtm.MapByRtNames = dtm.MapByRtNames.Substring(1);
            }
        }

        /// <summary>
        /// dtm 序列化到记录集；
        /// </summary>
        private void WriteRecords(ESDBTableWord dmt, int rowIndex = 0)
        {
            // Clearing first drops values left on the shared record set by earlier loads or saves;
            // RefreshDesigner_ then runs on the object with the connection state before any value
            // is copied.
            this.ClearValues();
            dmt.RefreshDesigner_(m_oConnState);
            // DtId gets both the current and the loaded id, plus the extra flags shown, and DtName
            // gets its loaded name too, so key and name reach the record set together with their
            // original values.
            this.MainTable.SetFldValue("DtId", dmt.Id, dmt.Id_0, rowIndex,null,Enum_FldValueState.normal,true,false);
            this.MainTable.SetFldValue("DtName", dmt.Name, dmt.Name_0, rowIndex);
            // Booleans become 1 or 0 to match the integer columns and the == 1 tests in ReadTable.
            this.MainTable.SetFldValue("State", dmt.Created ? 1 : 0, rowIndex);
            this.MainTable.SetFldValue("RealName", dmt.RealName, rowIndex);
            this.MainTable.SetFldValue("IsView", dmt.IsView, rowIndex);
            this.MainTable.SetFldValue("IfReadOnly", dmt.ReadOnly ? 1 : 0, rowIndex);
            this.MainTable.SetFldValue("IfCanMap", dmt.CanMap ? 1 : 0, rowIndex);
            this.MainTable.SetFldValue("BuiltIn", dmt.BuiltIn, rowIndex);
            this.MainTable.SetFldValue("CreUId", dmt.CreUid, rowIndex);
            this.MainTable.SetFldValue("CreUName", dmt.CreUName, rowIndex);
            // A table not yet in the database gets CreDate from dbFuncSpec's system date-time
            // function text, set with the plainText value state; an existing table keeps the
            // CreTime it was loaded with.
            if (!dmt.ExistsInDB)//new table
            {
                this.MainTable.SetFldValue("CreDate", this.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), rowIndex, false, null, Enum_FldValueState.plainText);
            }
            else
            {
                this.MainTable.SetFldValue("CreDate", dmt.CreTime, rowIndex);
            }
            this.MainTable.SetFldValue("UpdUId", dmt.UpdUid, rowIndex);
            this.MainTable.SetFldValue("UpdUName", dmt.UpdUName, rowIndex);
            // UpdTime is set the same way on every write, so the object's own UpdTime value is
            // never written back.
            this.MainTable.SetFldValue("UpdTime", this.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), rowIndex, false, null, Enum_FldValueState.plainText);

            //save fields
            BOTable o = this.SubTable("ES_DataField");
            // Field rows are placed at RecordNum plus the loop index, after any rows the sub table
            // already holds; with three fields and an empty sub table they land in rows 0, 1 and
            // 2.
            int recordStart = o.RecordNum;
            int newIndex = 0; 
            ESDBFieldWord fm;
            for (int i = 0; i < dmt.Fields.Count; i++)
            {
                fm = dmt.Fields[i];
                newIndex = recordStart + i;
                // FldId, FldName and InnerType pass their loaded twins too, matching the _0 copies
                // ReadFields made.
                o.SetFldValue("FldId", fm.Id, fm.Id_0,newIndex);
                o.SetFldValue("DataType", fm.DataType, newIndex);
                // DtId comes from the table, not from the field, so every field row points at the
                // table being written.
                o.SetFldValue("DtId", dmt.Id, newIndex);
                o.SetFldValue("FldName", fm.Name, fm.Name_0,newIndex);
                o.SetFldValue("FldNo", fm.No, newIndex);
                o.SetFldValue("BaseType", fm.BaseType, newIndex);
                o.SetFldValue("InnerType", fm.InnerType, fm.InnerType_0,newIndex);
                o.SetFldValue("IsIdentity", fm.IsIdentity ? 1 : 0, newIndex);
                o.SetFldValue("NotNull", fm.NotNull ? 1 : 0, newIndex);
                o.SetFldValue("RealName", fm.RealName, newIndex);
                o.SetFldValue("IfPk", fm.IsPk ? 1 : 0, newIndex);
                o.SetFldValue("PicType", fm.PicType,newIndex);
                o.SetFldValue("L", fm.L, newIndex);
                o.SetFldValue("Expr",fm.Expr, newIndex);
            }

            //save acls
            o = this.SubTable("ES_DtDesignAcl");
            // ACL rows follow the same append pattern, one row per entry in dmt.Acl.
            recordStart= o.RecordNum;
            CESType_DtDesignerACI aci;
            for (int i = 0; i < dmt.Acl.Count; i++)
            {
                newIndex = recordStart + i;
                aci = dmt.Acl[i];
                o.SetFldValue("UserId", aci.UserId, aci.UserId_0,newIndex);
                // DtId here also passes Id_0, unlike the field rows, so an ACL row carries the
                // table's loaded id as well.
                o.SetFldValue("DtId", dmt.Id, dmt.Id_0,newIndex);
                o.SetFldValue("Qry", aci.Qry?1:0,newIndex);
                o.SetFldValue("ReWrite", aci.Rewrite ? 1 : 0, newIndex);
                o.SetFldValue("Map", aci.Map ? 1 : 0, newIndex);

            }

        }

        #region public 

            /// <summary>
            /// </summary>
            /// <param name="dtId"></param>
            /// <param name="withFlds"></param>
            /// <param name="withRts"></param>
            /// <returns></returns>
            public ESDBTableWord GetOne(int dtId, bool withFlds = true, bool withRts = false)
            {
                // Clears values and every filter, selects the main row by id and leaves loading to
                // LoadOne; the result is null when the load fails or no table has that id.
                this.ClearValuesAndFilter();
                this.MainTable.SetFilter("DtId", dtId, "=", null);
                return this.LoadOne(withFlds, withRts);
            }

            /// <summary>
            /// </summary>
            /// <param name="name"></param>
            /// <param name="withFlds"></param>
            /// <param name="withRts"></param>
            /// <returns></returns>
            public ESDBTableWord GetOne(string name, bool withFlds = true, bool withRts=false)
            {
                // Same as the id overload, but it matches on DtName, which carries the alternate
                // key declared in Init_.
                this.ClearValuesAndFilter();
                this.MainTable.SetFilter("DtName", name, "=", null);
                return this.LoadOne(withFlds, withRts);
            }

            /// <summary>
            /// Loads the filtered main row with the requested sub tables and turns row 0 into an
            /// object. The sub-table list is built with a leading comma that is cut off: with both
            /// flags set it grows to ",ES_DataField", then ",ES_DataField,ES_v_Rtts", and ends as
            /// "ES_DataField,ES_v_Rtts"; with neither it stays empty. ES_WordStd is not in this
            /// list, unlike in GetAll, so standard properties on the fields come from whatever rows
            /// that sub table already holds.
            /// </summary>
            private ESDBTableWord LoadOne(bool withFlds = true, bool withRts = false)
            {
                string subs = ""; //sub tables names
                if (withFlds)
                {
                    subs += ",ES_DataField";
                }

                if (withRts)
                {
                    subs += ",ES_v_Rtts";
                }

                if (!string.IsNullOrEmpty(subs))
                {
                    subs = subs.Substring(1);
                }

                // A false result from the inherited GetOne returns null without calling SetErr
                // here.
                bool rlt = this.GetOne(false, subs);
                if (!rlt) return null;

                // A successful load with no rows is reported with error code 24100, so callers get
                // null for a failed query and for an unknown table alike and must read the error
                // to tell them apart.
                if (this.MainTable.RecordNum == 0)
                {
                    this.SetErr(24100);
                    return null;
                }

                // Only the first row is read, even if the filter matched more than one.
                ESDBTableWord dtm = this.ReadTable(0);

                return dtm;
            }


            /// <summary>
            /// 从 Fields子表 读取 TableModal 的Fields 属性
            /// </summary>
            /// <param name="x"></param>
            /// <returns></returns>
            public bool GetFlds_(ref ESDBTableWord x)
            {
                // Reloads only the field rows of x, sorted by FldNo, and rebuilds x.Fields from
                // them. The ES_DataField filter is cleared first so rows from an earlier load do
                // not mix in. ES_WordStd is not reloaded, so standard properties reflect that sub
                // table's current rows. On failure the sub table's error is copied to this
                // repository and x is left as it was.
                BOTable o = this.SubTable("ES_DataField");
                o.ClearValuesAndFilter();
                o.SetFilter("DtId", x.Id, "=", null);
                if (!o.GetList(false, "", "FldNo", false, 0, false))
                {
                    this.SetErr(o.ErrInfo);
                    return false;
                }
                else
                {
                    this.ReadFields(ref x);
                    return true;
                }
            }

            /// <summary>
            /// 显式更新 TableModal 的Fields 属性，至 Fields子表
            /// </summary>
            /// <param name="x"></param>
            /// <returns></returns>
            public bool UpdateFlds(ref ESDBTableWord x, bool newOnly = false, bool commit = true)
            {
                // Saves x.Fields and removes stored fields that are no longer in it. Fields with
                // Id 0 first get new ids; then the deletion list is built, each field is saved
                // through ESDBFieldWordRepo on this repository's accessor, and the listed ids are
                // deleted. With commit false the caller must own the transaction, as Save does;
                // with commit true this method begins and commits its own.
                bool transAtStart = false;

                try
                {
                    //#1 get Fld ids needed from outside
                    int needed = 0;
                    // needed counts the fields that still lack an id; ids 0, 12, 0 give 2.
                    for (int i = 0; i < x.Fields.Count; i++)
                    {
                        if (x.Fields[i].Id == 0)
                        {
                            needed++;
                        }
                    }

                    int startId = 0;
                    if (needed > 0)
                    {
                        // One call reserves a block of needed ids in the SysIdFldId series and
                        // returns the first of them; the loop hands them out in field order, so
                        // with startId 500 the example above gives the first field 500 and the
                        // third 501, while 12 stays. This happens before any transaction begins.
                        startId = DBHelper.GetSysId(this.m_oConnState,CESEnum_SysId.SysIdFldId, needed);
                        for (int i = 0; i < x.Fields.Count; i++)
                        {
                            if (x.Fields[i].Id == 0)
                            {
                                x.Fields[i].Id = startId;
                                // DtId is set only on fields that get a new id; fields that
                                // already had one keep their DtId.
                                x.Fields[i].DtId = x.Id;//ensure dtId is assigned
                                startId++;
                            }
                        }
                    }

                    //#2 delete records to be deleted
                    string ids = this.GetIdsToDelete(x);

                    //#3  update fields
                    ESDBFieldWordRepo d = new ESDBFieldWordRepo();
                    // GetIdsToDelete has already run and throws if its query fails, which the
                    // catch below turns into false. The field repository joins this repository's
                    // accessor, so its saves and deletes use the same connection.
                    d.JoinTrans(this.m_oDba);

                    if (commit)
                    {
                        // transAtStart holds what BeginTrans reports, and the same flag is passed
                        // to CommitTrans and to EndTrans in finally.
                        this.BeginTrans(ref transAtStart);
                    }
                    ESDBFieldWord fl;
                    string pkNames="";

                    for (int i = 0; i < x.Fields.Count; i++)
                    {
                        fl = x.Fields[i];
                        if (fl.IsPk)
                        {
                            pkNames += "," + fl.RealName;
                        }
                        // With newOnly, a field already in the database is skipped; Save passes
                        // newOnly for a new table.
                        if (newOnly && fl.ExistsInDB)
                        {
                            continue;
                        }

                        // The first field that fails to save stops the loop with that repository's
                        // error; the return passes through finally, so EndTrans still runs.
                        if (!d.Save(ref fl, this.m_oDba))
                        {
                            this.SetErr(d.ErrInfo);
                            return false;
                        }
                    }
                    if (!string.IsNullOrEmpty(pkNames))
                    {
                        pkNames = pkNames.Substring(1);
                    }

                    // Deletion comes after the saves and only when the database held field ids
                    // absent from x; Delete receives the table id and the comma list.
                    if (!string.IsNullOrEmpty(ids))
                    {
                        if (!d.Delete(x.Id, ids))
                        {
                            this.SetErr(d.ErrInfo);
                            return false;
                        }
                    }
                    bool rlt = true;
                    if (commit)
                    {
                        rlt = this.CommitTrans(ref transAtStart);
                    }
                    return rlt;
                }
                catch (Exception exc)
                {
                    // Exceptions, including the ESDBException that GetIdsToDelete throws when its
                    // query fails, are recorded and reported as false.
                    this.SetErr(exc);
                    return false;
                }
                finally
                {
                    // EndTrans runs on every exit path, with the flag left by BeginTrans, or false
                    // when no transaction was begun here.
                    EndTrans(transAtStart);
                }
            }

            /// <summary>
            /// 库中存在但 x 中已无的字段 id 列字符串， 以‘,’分割
            /// </summary>
            /// <param name="x"></param>
            /// <returns></returns>
            private string GetIdsToDelete(ESDBTableWord x)
            {
                // Returns, as a comma list, the FldId values stored for x.Id that are not among
                // x's current field ids. It reuses the shared ES_DataField sub table and clears
                // its values and filter, so rows loaded earlier are dropped. With ids 5, 6 and 7
                // on the object the filter is FldId not in (5, 6, 7), and stored ids 5, 6 and 8
                // then give "8". With no fields on the object only the DtId filter applies, and
                // every stored field id of the table is returned.
                BOTable t = this.SubTable("ES_DataField");
                t.ClearValuesAndFilter();
                t.SetFilter("DtId", x.Id, "=", null);
                if (x.Fields.Count > 0)
                {
                    // The first id sets up the not in filter and each further id is added to that
                    // same filter.
                    t.SetFilter("FldId", x.Fields[0].Id, "not in", null);
                    for (int i = 1; i < x.Fields.Count; i++)
                    {
                        t.AddValue2Filter("FldId", x.Fields[i].Id);
                    }
                }

                // Only the FldId column is fetched; a failure throws instead of returning false,
                // and UpdateFlds catches it.
                if (!t.GetList(false, "FldId"))
                {
                    throw new ESDBException(t.ErrDescription);
                }

                if (t.RecordNum == 0)
                {
                    return "";
                }
                string rlt = t.GetFldText("FldId", 0);
                for (int i = 1; i < t.RecordNum; i++)
                {
                    rlt += "," +  t.GetFldText("FldId", i);
                }

                return rlt;
            }

            /// <summary>
            /// </summary>
            /// <param name="x"></param>
            /// <param name="withFlds"></param>
            /// <param name="dba"></param>
            /// <returns></returns>
            public bool Save(ref ESDBTableWord x, bool withFlds = true, ObraVan.IDBAccessor dba = null)
            {
                // Writes x in one transaction: a new table is added with its new fields, and an
                // existing one is updated with all its fields. With a non-null dba the repository
                // joins that accessor's transaction. Any failure, including an exception, returns
                // false with an error set; on success x.AcceptChanges_ is called.
                bool transAtStart = false;
                try
                {

                    if (dba != null)
                    {
                        this.JoinTrans(dba);
                    }

                    // A table counts as new when it was not loaded from the database or has Id 0;
                    // only an Id of 0 draws a new id from the SysIdDtId series, so an unsaved
                    // object with a preset Id keeps it.
                    bool isNew = !x.ExistsInDB || x.Id==0;
                    if (isNew && x.Id == 0)
                    {
                        x.Id = DBHelper.GetSysId(this.m_oDba,CESEnum_SysId.SysIdDtId, 1);
                    }
                    // WriteRecords runs before BeginTrans and carries the newly drawn id into the
                    // records.
                    this.WriteRecords(x);//+x.Id capsulized value into records

                    bool rlt = false;

                    this.BeginTrans(ref transAtStart);

                    if (isNew)
                    {
                        // Add(false) writes the main record; when it returns false, the && below
                        // skips the field step.
                        rlt = this.Add(false);
                        //add fields
                        if (withFlds)
                        {
                            // For a new table only the fields not yet in the database are written,
                            // and without a commit of their own.
                            rlt = rlt && UpdateFlds(ref x, true, false);
                        }
                    }
                    else//update it
                    {
                        // An Update failure returns at once; finally still calls EndTrans.
                        rlt = this.Update(false, "", false);
                        if (!rlt)
                        {
                            return false;
                        }

                        // #2 update fields
                       
                        if (withFlds)
                        {
                            // For an existing table every field is saved, and fields dropped from
                            // x are deleted.
                            rlt = UpdateFlds(ref x, false, false);
                        }

                        // The physical table is renamed only when the name changed since the load
                        // and State marks it as created; the rename runs after the metadata
                        // update, on the same accessor.
                        if (x.Name != x.Name_0 && x.Created)
                        {
                            DBHelper.RenameTable(this.m_oDba, x.Name_0, x.Name);
                        }
                    }

                    if (!rlt)
                    {
                        return false;
                    }

                    // AcceptChanges_ is reached only after a successful commit, so a failed save
                    // never calls it.
                    rlt = this.CommitTrans(ref transAtStart);
                    if (rlt)
                    {
                        x.AcceptChanges_();
                    }
                    return rlt;
                }
                catch (Exception exc)
                {
                    // The exception text is wrapped into a custom error message, and the method
                    // returns false.
                    this.SetErr("Error in ESDBTableWord.Save: " + exc.Message, CESEnum_ErrType.Customed);
                    return false;
                }
                finally
                {
                    this.EndTrans(transAtStart);
                }
            }

            /// <summary>
            /// Deletes a table definition by id in one transaction: the field repository first
            /// deletes the table's fields, then the main record filtered on DtId goes through the
            /// inherited Delete. If either step fails, the method returns false before CommitTrans,
            /// and EndTrans runs in finally.
            /// </summary>
            public bool Delete(int id)
            {
                bool transAtStart = false;
                try
                {
                    ESDBFieldWordRepo db = new ESDBFieldWordRepo();
                    // The field repository joins this repository's accessor so its delete runs
                    // inside the transaction begun below.
                    db.JoinTrans(this.m_oDba);

                    this.BeginTrans(ref transAtStart);

                    if (!db.Delete(id))
                    {
                        this.SetErr(db.ErrInfo);
                        return false;
                    }

                    // Only the main-table filter is reset, and the id filter replaces any
                    // main-table filter left by an earlier call.
                    this.MainTable.ClearFilter();
                    this.MainTable.SetFilter("DtId", id, "=", null);
                    if (!this.Delete(true, false, true))
                    {
                        return false;
                    }

                    return this.CommitTrans(ref transAtStart);
                }
                catch (Exception exc)
                {
                    this.SetErr("Error in ESDBTableWord.Delete: " + exc.Message, CESEnum_ErrType.Customed);
                    return false;
                }
                finally
                {
                    this.EndTrans(transAtStart);
                }
            }

            /// <summary>
            /// </summary>
            /// <param name="dtName"></param>
            /// <returns></returns>
            public bool CheckDtExist(string dtName)
            {
                // Places dtName in row 0 of the cleared main table and returns the negation of
                // MainTable.ne for that column and row.
                this.MainTable.ClearValues();
                this.MainTable.SetFldValue("DtName", dtName, 0);
                return !this.MainTable.ne("DtName", 0);
            }
        #endregion

        /// <summary>
        /// 按 filter 条件获取表列表；
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public ESDBTablesWord GetAll(CESType_FilterTable filter, bool withFlds = true, bool withRts = false,bool getMoreInfo2Export=false)
        {
            // Loads every table that matches filter, in DtName order, as a collection keyed by
            // name and id. Each set flag on filter adds one condition. Sub tables are loaded only
            // as withFlds and withRts ask, and getMoreInfo2Export adds the standard definitions. A
            // failed load returns null, and so does any exception, after it is recorded.
            try
            {
                this.ClearValuesAndFilter();
                ESDBTablesWord rlt = new ESDBTablesWord();

                string flds = "";//main table flds
                // simpleInfo limits the main-table columns fetched to DtId and DtName; an empty
                // flds string leaves the column choice to GetList.
                if (filter.simpleInfo)
                {
                    flds = "DtId,DtName";
                }

                if (filter.noView)
                {
                    this.MainTable.SetFilter("IsView", 0, "=");
                }

                if (filter.createdOnly)
                {
                    this.MainTable.SetFilter("State", 1, "=");
                }

                if (!string.IsNullOrEmpty(filter.fdsName))
                {
                    this.MainTable.SetFilter("FDsName", filter.fdsName, "=");
                }

                if (!string.IsNullOrEmpty(filter.rtId))
                {
                    // The rtId condition is set on the ES_v_Rtts sub table, not on the main table.
                    BOTable t2 = this.SubTable("ES_v_Rtts");
                    t2.SetFilter("RtId", filter.rtId, "=");
                }

                if (!string.IsNullOrEmpty(filter.dtNames))
                {
                    // dtNames is split on commas without trimming; the first name opens an in
                    // filter and the rest are added to it, so "A,B" selects DtName in ("A","B"),
                    // while "A, B" looks for " B".
                    string[] namesArr = filter.dtNames.Split(',');
                    this.MainTable.SetFilter("DtName", namesArr[0], "in");
                    for (int i = 1; i < namesArr.Length; i++)
                    {
                        this.MainTable.AddValue2Filter("DtName", namesArr[i]);
                    }
                }

                if (filter.canMapOnly)
                {
                    this.MainTable.SetFilter("IfCanMap", 1, "=");
                }

                // tableType 1 selects user tables (not built in, DsId 0), 2 built-in tables, and 3
                // attached tables (not built in, DsId not 0); any other value adds no condition.
                switch (filter.tableType)
                {
                    case 1://user
                        this.MainTable.SetFilter("BuiltIn", 0, "=");
                        this.MainTable.SetFilter("DsId", 0, "=");
                        break;
                    case 2://system
                        this.MainTable.SetFilter("BuiltIn", 1, "=");
                        break;
                    case 3://attached
                        this.MainTable.SetFilter("BuiltIn", 0, "=");
                        this.MainTable.SetFilter("DsId", 0, "<>");
                        break;
                }

                // A positive dsId adds its DsId condition after the type switch has run.
                if (filter.dsId > 0 )
                {
                    this.MainTable.SetFilter("DsId", filter.dsId, "=");
                }

                string subs = "";//sub tables names
                if (withFlds)
                {
                    // Unlike LoadOne, loading fields here also loads ES_WordStd, so ReadFields can
                    // copy standard data onto every field.
                    subs += ",ES_DataField,ES_WordStd";
                }
                if (withRts)
                {
                    subs += ",ES_v_Rtts";
                }

                if (!string.IsNullOrEmpty(subs))
                {
                    subs = subs.Substring(1);
                }

                // The fourth argument is true only when no sub table is requested.
                bool ok = this.GetList(false, false, "DtName", string.IsNullOrEmpty(subs), flds, subs);
                if (!ok)
                {
                    return null;
                }

                ESDBTableWord dtm;
                // ReadTable is called for each main row, and its sub-table scans pick out that
                // table's rows by DtId.
                for (int i = 0; i < this.MainTable.RecordNum; i++)
                {
                    dtm = this.ReadTable(i);
                    rlt.Add(dtm.Name, dtm,dtm.Id);
                }

                // Standard XML is attached only for export, after the whole collection is built.
                if (getMoreInfo2Export)
                {
                    this.FillStdInfo(ref rlt);
                }

                return rlt;
            }
            catch (Exception exc)
            {
                this.SetErr("Error in ESDBTablesWord.GetAll: " + exc.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }

        /// <summary>
        /// Attaches standard definitions to the fields in tbls for export. A first pass gathers the
        /// StdId of every field that has a standard into comma lists by type. The dropdown, list
        /// and tree standards are then loaded with one repository call each, and a second pass
        /// writes each field's XML, plus a readable ListFillDesc for list fields. Fields with StdId
        /// 0, or whose id was not found, are left unchanged, and load failures go through
        /// ThrowError.
        /// </summary>
        private void FillStdInfo(ref ESDBTablesWord tbls)
        {
            string stds = "";//id1,id2...
            string trees = "";
            string lists = "";

            foreach (ESDBTableWord tm in tbls)
            {
                foreach (ESDBFieldWord fm in tm.Fields)
                {
                    if (fm.StdId == 0)
                    {
                        continue;
                    }

                    switch (fm.StdType)
                    {
                        case CESEnum_StdType.stdDropdown:
                           // f_appItemToList appends the id to the comma list for this field's
                           // standard type.
                           Pubfunc.f_appItemToList(fm.StdId.ToString(), ref stds, ",", false);
                            break;
                        case CESEnum_StdType.stdTree:
                            Pubfunc.f_appItemToList(fm.StdId.ToString(), ref trees, ",", false);
                            break;
                        case CESEnum_StdType.stdList:
                            Pubfunc.f_appItemToList(fm.StdId.ToString(), ref lists, ",", false);
                            break;
                    }
                }
            }

            // The three collections start empty, so the lookups in the second pass find nothing
            // for a type that had no ids.
            ESStdDropdowns stds_v = new ESStdDropdowns();
            ESStdTrees trees_v = new ESStdTrees();
            // One filter object is reused, and its Ids is overwritten before each load.
            CESType_FilterDropdown ft = new CESType_FilterDropdown();
            if (!string.IsNullOrEmpty(stds))
            {
                ft.Ids = stds;
                ESStdDropdownRepo rp = new ESStdDropdownRepo();
                rp.Connect(this.m_oDba);
                // The dropdown repository takes the id list string directly, while the list and
                // tree repositories take the filter.
                stds_v = rp.GetAll(stds); //list all
                if (stds_v == null)
                {
                    this.ThrowError(rp.ErrInfo);
                }
            }

            ESStdLists lists_v = new ESStdLists();
            if (!string.IsNullOrEmpty(lists))
            {
                ft.Ids = lists;
                ESStdListRepo rp = new ESStdListRepo();
                rp.Connect(this.m_oDba);
                lists_v = rp.GetAll(ft, true);
                if (lists_v == null)
                {
                    this.ThrowError(rp.ErrInfo);
                }
                //append stdlist related trees to trees
                foreach (ESStdList lm in lists_v)
                {
                    // Trees used by list fields of GrpOther lists are added to trees before
                    // trees_v is loaded below, so the export carries those trees too.
                    if (lm.GrpType == CESEnum_ListGrpType.GrpOther)
                    {
                        for (int i = 0; i < lm.CountListFld; i++)
                        {
                            if (lm.ListFld(i).TreeId != 0)
                            {
                               Pubfunc.f_appItemToList(lm.ListFld(i).TreeId.ToString(), ref trees, ",", false);
                            }
                        }
                    }
                }
            }

            // Trees load last, after the list step above has added the tree ids of its list
            // fields.
            if (!string.IsNullOrEmpty(trees))
            {
                ft.Ids = trees;
                ESStdTreeRepo rp = new ESStdTreeRepo();
                rp.Connect(this.m_oDba);
                trees_v = rp.GetAll(ft, true); //list all
                if (trees_v == null)
                {
                    this.ThrowError(rp.ErrInfo);
                }
            }



            // In the second pass each field is matched by StdId against the collection for its
            // StdType; other StdType values are skipped.
            foreach (ESDBTableWord t in tbls)
            {
                foreach (ESDBFieldWord fm in t.Fields)
                {
                    if (fm.StdId == 0)
                    {
                        continue;
                    }

                    switch (fm.StdType)
                    {
                        case CESEnum_StdType.stdDropdown:
                            if (stds_v.ContainsId(fm.StdId))
                            {
                                fm.StdXml_ = stds_v.ItemById(fm.StdId).ToXml_Std();
                            }
                            break;
                        case CESEnum_StdType.stdTree:
                            if (trees_v.ContainsId(fm.StdId))
                            {
                                fm.StdXml_ = trees_v.ItemById(fm.StdId).ToXml_Std();
                            }
                            break;
                        case CESEnum_StdType.stdList:
                            if (lists_v.ContainsId(fm.StdId))
                            {
                                // The list is serialized with trees_v passed in, and ListFillDesc
                                // turns the stored id pairs into names for the export.
                                fm.StdXml_ = lists_v.ItemById(fm.StdId).ToXml_Std(trees_v);
                                fm.ListFillDesc = this.DescribeListFill(fm.ListFill, lists_v.ItemById(fm.StdId), t);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Turns a ListFill string of comma-separated pairs "left-&gt;right", where the right part
        /// is a table field id, into the same pairs with names. The left text is passed to the
        /// list's ListFld and, if a field is found, replaced by its FldName; the right id is looked
        /// up among the table's fields. A part without a match stays as it was. If ListFld("3")
        /// finds a field named Qty and table field 12 is named Price, "3-&gt;12" gives
        /// "Qty-&gt;Price"; an empty ListFill gives an empty string.
        /// </summary>
        private string DescribeListFill(string listFill, ESStdList sm, ESDBTableWord dtm)
        {
            if (string.IsNullOrEmpty(listFill)) return "";
            string rlt = "";
            string[] pairs = listFill.Split(',');
            string lFldId_ = "", sFld_ = "";
            int sFldId;
            for (int i = 0; i < pairs.Length; i++)
            {
                Pubfunc.SplitStr(pairs[i], "->", ref lFldId_, ref sFld_);
                int.Parse(lFldId_);
                if (sm.ListFld(lFldId_) != null)
                {
                    lFldId_ = sm.ListFld(lFldId_).FldName;
                }
                // The right part must be an integer; a non-numeric value throws FormatException,
                // which reaches GetAll's catch and makes GetAll return null.
                sFldId = int.Parse(sFld_);
                if (dtm.Fields.ContainsId(sFldId))
                {
                    sFld_ = dtm.Fields.ItemById(sFldId).Name;
                }
               Pubfunc.f_appItemToList(string.Format("{0}->{1}", lFldId_, sFld_), ref rlt, ",", false);
            }

            return rlt;

        }

        /// <summary>
        /// Imports standards for fields of the tables in x from the wordStds element of tmpNode,
        /// then saves every table. Each child names a table, a field, a standard name and a type,
        /// with the definition in a std child; children whose table or field is not in x are
        /// skipped. Dropdowns, trees and lists are imported through their repositories, while a
        /// system variable is only looked up by name. The first child that yields no standard id
        /// ends the import with false before anything is saved; if no child assigned a standard,
        /// nothing is saved and true is returned.
        /// </summary>
        public bool FromXml_Std(XmlElement tmpNode,ESDBTablesWord x)
        {
            bool hasStd = false;
            XmlElement stdNodes =(XmlElement)tmpNode.SelectSingleNode("wordStds");
            ESDBTableWord dtm;
            ESDBFieldWord fm;
            foreach (XmlElement nodeTmp in stdNodes.ChildNodes)
            {
                string tblName = Pubfunc.getNodeAttr(nodeTmp, "TableName");
                string fldName = Pubfunc.getNodeAttr(nodeTmp, "FldName");
                if (string.IsNullOrEmpty(tblName) || string.IsNullOrEmpty(fldName))
                {
                    continue;
                }

                dtm = x.Item(tblName);
                if (dtm == null)
                {
                    continue;
                }

                fm = dtm.Fields.Item(fldName);
                if (fm == null)
                {
                    continue;
                }

                string stdName = Pubfunc.getNodeAttr(nodeTmp, "StdName");
                // A missing StdType attribute reads as 0; any value that matches no case below
                // leaves wordStdId at 0 and so ends the import.
                CESEnum_StdType stdType = (CESEnum_StdType)Pubfunc.getNodeAttr(nodeTmp, "StdType", 0);
                var stdDef = nodeTmp.SelectSingleNode("std");
                int wordStdId = 0;
                switch (stdType)
                {
                    case CESEnum_StdType.stdDropdown:
                        var rpDropdown = new ESStdDropdownRepo();
                        // The dropdown, tree and list repositories connect with the connection
                        // state, and the system-variable repository with the accessor.
                        rpDropdown.Connect(m_oConnState);
                        // The repository returns the standard's id, or 0 on failure; in that case
                        // its error is copied here before the check below returns false.
                        wordStdId = rpDropdown.FromXml_Std((XmlElement)stdDef, stdName);
                        if (wordStdId == 0)
                        {
                            this.SetErr(rpDropdown.ErrInfo );
                        }
                        break;
                    case CESEnum_StdType.stdTree:
                        var rpTree = new ESStdTreeRepo();
                        rpTree.Connect(m_oConnState);
                        wordStdId = rpTree.FromXml_Std((XmlElement)stdDef, stdName);
                        if (wordStdId == 0)
                        {
                            this.SetErr(rpTree.ErrInfo);
                        }
                        break;
                    // No system variable is created: existing stdSysvar standards with this name
                    // are queried, and the first one's id is used; with none found, wordStdId
                    // stays 0.
                    case CESEnum_StdType.stdSysvar:
                        var rpVar = new ESFillStdRepo();
                        rpVar.Connect(this.m_oDba);
                        CESType_FilterDropdown f = new CESType_FilterDropdown();
                        f.stdType = CESEnum_StdType.stdSysvar;
                        f.Name = stdName;
                        ESFillStds vars = rpVar.GetAll(f);
                        if (vars == null)
                        {
                            this.ThrowError(rpVar.ErrInfo );
                        }
                        if (vars.Count > 0)
                        {
                            wordStdId = vars.Item(0).Id;
                        }
                        break;
                    case CESEnum_StdType.stdList:
                        var rpList = new ESStdListRepo();
                        rpList.Connect(m_oConnState);
                        ESStdList listM = null;
                        wordStdId = rpList.FromXml_Std((XmlElement)stdDef, stdName, ref listM); 
                        if (wordStdId == 0)
                        {
                            this.SetErr(rpList.ErrInfo);
                        }

                        // ListFillDesc is turned back into id pairs, the reverse of
                        // DescribeListFill. Each left name is matched against the FldName of the
                        // imported list's fields, and each right name against the table's fields
                        // by name, so "Qty->Price" becomes "3->12" when those fields carry ids 3
                        // and 12. A pair is kept only when both ids are found.
                        var listFill = Pubfunc.getNodeAttr(nodeTmp, "ListFillDesc");
                        if (!string.IsNullOrEmpty(listFill))
                        {
                            string filldesc = "";
                            string[] pairs = listFill.Split(',');
                            string lFld_ = "", sFld_ = "";
                            int lFldId;
                            int sFldId = 0;
                            for (int i = 0; i < pairs.Length; i++)
                            {
                                Pubfunc.SplitStr(pairs[i], "->", ref lFld_, ref sFld_);
                                // Item returns the field by its name in the target table; if no
                                // field has that name, sFldId is 0 and the pair is dropped below.
                                sFldId = dtm.Fields.Item(sFld_)?.Id ?? 0;


                                lFldId = 0;
                                for (int j = 0; j < listM.CountListFld; j++)
                                {
                                    if (listM.ListFld(j).FldName == lFld_)
                                    {
                                        lFldId = listM.ListFld(j).FldId;
                                        break;
                                    }
                                }
                                if (sFldId != 0 && lFldId != 0)
                                {
                                   Pubfunc.f_appItemToList(string.Format("{0}->{1}", lFldId.ToString(), sFldId.ToString()), ref filldesc, ",", false);
                                }
                            }
                            // ListFill is replaced only when the node has a non-empty
                            // ListFillDesc; a list field without one keeps its previous ListFill.
                            fm.ListFill = filldesc;
                        }
                        break;
                }

                if (wordStdId == 0)
                {
                    return false;
                }

                // hasStd records that at least one field received a standard, which is what lets
                // the save loop below run.
                hasStd = true;
                fm.StdId = wordStdId;
            }

           

            if (!hasStd)
            {
                return true;//no node
            }

            // Every table in x is saved with its fields, not only those that received a standard;
            // each goes through its own Save call, and the first failure returns false.
            foreach (ESDBTableWord dm in x)
            {
                dtm = (ESDBTableWord)dm;
                if (!this.Save(ref dtm, true))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
