/*
 * Maps index definitions between the ES_IdxTable main table and its ES_IdxFld field rows, and
 * creates or drops the physical indexes through DBHelper. GetAll filters by table id, and
 * optionally by field ids, then turns each main row into an ESDBIndex with its fields. Save writes
 * indexes back by adding or updating rows, and it rebuilds each physical index on both the table
 * and its "_wi" companion. The batch Save opens a single transaction, calls the per-index Save
 * with commit false, and then commits and snapshots every index. modifyLogicIndex strips one field
 * from every index that uses it.
 */
using System;
using System.Data;

public class ESDBIndexRepo:BOSet
{
	#region constractor method
	public ESDBIndexRepo()
	{
		Init_();
	}
	#endregion

	protected override void Init_()
	{
		SetMainTable("ES_IdxTable","ES_v_IdxTable","","","","");

		AddFldInMain("IdxId",ObraVan.ESDataTypes.esFldTypeInt , GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"",0,true);
		AddFldInMain("DtId",ObraVan.ESDataTypes.esFldTypeInt , GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
		AddFldInMain("IdxName",ObraVan.ESDataTypes.esFldTypeString,GetDisplayName(Enum_DispName.ES_HomeInfo_Id),"", 50 );
		AddFldInMain("IsClustered",ObraVan.ESDataTypes.esFldTypeInt , GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
		AddFldInMain("IsUnique",ObraVan.ESDataTypes.esFldTypeInt , GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
		AddFldInMain("IsIndex",ObraVan.ESDataTypes.esFldTypeInt , GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
		AddFldInMain("UpdTime",ObraVan.ESDataTypes.esFldTypeDateTime , GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
		AddFldInMain("DtName",ObraVan.ESDataTypes.esFldTypeString,"","", 0,false,  CESEnum_SysId.none,true);
		// The alternate key makes an index name unique within one table.
		MainTable.AddAk("DtId,IdxName");

		//二级表视图描述
		AddSubTable("ES_IdxFld","ES_v_IdxFld","","",true,BOSet.Enum_SaveAction.add_upd,BOSet.Enum_RelaType.One2Many);

		AddFldInSub("ES_IdxFld","IdxId",ObraVan.ESDataTypes.esFldTypeInt,"","",0,true,CESEnum_SysId.none,false,"",true);
		AddFldInSub("ES_IdxFld","FldId",ObraVan.ESDataTypes.esFldTypeInt,"","",0,true,CESEnum_SysId.none,false,"",true);
		AddFldInSub("ES_IdxFld","OrderBy",ObraVan.ESDataTypes.esFldTypeInt,"","",0,false,CESEnum_SysId.none,false,"",true);
		AddFldInSub("ES_IdxFld","FldNo",ObraVan.ESDataTypes.esFldTypeInt,"","",0,false,CESEnum_SysId.none,false,"",true);
		AddFldInSub("ES_IdxFld","FldName",ObraVan.ESDataTypes.esFldTypeString,"","",0,false,CESEnum_SysId.none,true,"",true);
		AddFldInSub("ES_IdxFld","UpdTime",ObraVan.ESDataTypes.esFldTypeDateTime,"","",0,false,CESEnum_SysId.none,false,"",true);

		// Deleting an index row is set to cascade to its ES_IdxFld rows through IdxId.
		AddFk("ES_IdxFld","IdxId","IdxId",BOSet.Enum_DelAction.cascade,BOSet.Enum_DelAction.none);
    }

	/// <summary>
	/// The _0 copies are set equal to the loaded values, so a freshly read index reports no rename
	/// or key change. The whole sub table is scanned for rows whose IdxId matches, and fields are
	/// added in sub-table row order.
	/// </summary>
	private ESDBIndex getIdxFromMainRow(int row = 0)
	{
		ESDBIndex x = new ESDBIndex();
		//---------------------begin main data------------------------
		x.ExistsInDB = true;
		x.Id = MainTable.GetFldValue<int>("IdxId",row);
		x.Id_0 = x.Id;
		x.DtId = MainTable.GetFldValue<int>("DtId",row);
		x.Name = MainTable.GetFldValue<string>("IdxName",row);
		x.Name_0 = x.Name;
		// Only the stored value 1 maps to true, so any other integer reads as false.
		x.IsClustered = MainTable.GetFldValue<int>("IsClustered",row) == 1;
		x.IsUnique = MainTable.GetFldValue<int>("IsUnique",row) == 1;
		x.IsIndex = MainTable.GetFldValue<int>("IsIndex",row) == 1;
		x.IsIndex_0 = x.IsIndex;
		x.DtName = MainTable.GetFldValue<string>("DtName",row);
		//---------------------sub table idx fld-----------------------
		BOTable st = null;
		st = SubTable("ES_IdxFld");
		CESType_IdxFld idxfld = null;
		for (int i = 0; i < st.RecordNum; i++)
		{
			if (st.GetFldValue<int>("IdxId",i) == x.Id)
			{
				idxfld = new CESType_IdxFld();
				idxfld.FldId = st.GetFldValue<int>("FldId",i);
				idxfld.OrderBy = (CESEnum_OrdType)st.GetFldValue<int>("OrderBy",i);
				idxfld.FldNo = st.GetFldValue<int>("FldNo",i);
				idxfld.FldName = st.GetFldValue<string>("FldName",i);
				x.AddFld(idxfld);
			}
		}
		return x;
	}

	/// <summary>
	/// The old id and old name are passed alongside the new ones so that an Update can find the
	/// stored row even after a rename. Sub rows are written at positions 0 to FldCount-1, and
	/// FldName is not written.
	/// </summary>
	private void writeIdxToMainRow(ESDBIndex x, int row = 0)
	{
		MainTable.SetFldValue("IdxId",x.Id,x.Id_0,row);
		MainTable.SetFldValue("DtId",x.DtId,x.DtId,row);
		MainTable.SetFldValue("IdxName",x.Name,x.Name_0,row);
		MainTable.SetFldValue("IsClustered",x.IsClustered,row);
		MainTable.SetFldValue("IsUnique",x.IsUnique,row);
		MainTable.SetFldValue("IsIndex",x.IsIndex,row);

		BOTable st = SubTable("ES_IdxFld");
		CESType_IdxFld idxfld = null;
		for (int i = 0; i < x.FldCount; i++)
		{
			idxfld = x.IdxFlds.Item(i);
			st.SetFldValue("IdxId",x.Id,i);
			st.SetFldValue("FldId",idxfld.FldId,i);
			st.SetFldValue("OrderBy",(int)idxfld.OrderBy,i);
			st.SetFldValue("FldNo",idxfld.FldNo,i);
		}
	}

	/// <summary>
	/// 统一修改索引
	/// </summary>
	/// <param name="x"></param>
	/// <param name="oDBA"></param>
	internal bool modifyIndex(ESDBIndex x, ObraVan.IDBAccessor oDBA = null)
	{
		// The caller's accessor, if one is given, is joined so that index DDL runs inside its
		// transaction. A deleted index creates nothing and still returns true.
		if(oDBA != null) { JoinTrans(oDBA); }
		if (!x.IsDelete)
		{
			string idxfldstr = x.GetFldsString();
			DBHelper.CreateIndex(m_oDba,x.DtName,x.Name,idxfldstr,x.IsUnique,x.IsClustered);
			// The "_wi" companion index is never created unique, whatever IsUnique says.
			DBHelper.CreateIndex(m_oDba,x.DtName + "_wi",x.Name,idxfldstr,false,x.IsClustered);
		}
		return true;
	}

	internal void dropIndex(ESDBIndex x) {
		// Drops only on the base table, not on the "_wi" companion.
		DBHelper.DropIndex(m_oDba,x.DtName,x.Name,x.IsIndex);
	}

	/// <summary>Drops the physical index (dropIndex), as the facade calls it before fields are renamed.</summary>
	internal void cci(ESDBIndex x) => dropIndex(x);
	/// <summary>Rebuilds the physical index (modifyIndex), as the facade calls it after fields were renamed.</summary>
	internal bool cch(ESDBIndex x, ObraVan.IDBAccessor oDBA) => modifyIndex(x, oDBA);

	/// <summary>
	/// An empty fldIds keeps the plain per-table query. Otherwise only indexes having a field in
	/// the list are fetched. Returns null on failure, with the message stored through SetErr.
	/// </summary>
	public ESDBIndexs GetAll(int dtId, string fldIds = "")
	{
		try
		{
			ClearValuesAndFilter();
			MainTable.SetFilter("DtId",dtId);
			bool isDtView = string.IsNullOrEmpty(fldIds);
			if(!isDtView) {
				BOTable st = SubTable("ES_IdxFld");
				st.SetFilterIn("FldId",fldIds,false);
			}
			if (!GetList(isDtView)) { return null; }
			return getIdxsFromGetListResult();
		}
		catch (Exception e)
		{
			SetErr("Error in ESDBIndex.GetAll: " + e.Message);
			return null;
		}
	}

	private ESDBIndexs getIdxsFromGetListResult() {
		ESDBIndexs idxs = new ESDBIndexs();
		ESDBIndex x = null;
		for(int i = 0; i < MainTable.RecordNum; i++) {
			x = getIdxFromMainRow(i);
			idxs.Add(x.Name,x,x.Id);
		}
		return idxs;
	}

	/// <summary>
	/// For example, with two deleted indexes and three live ones, a single Delete removes the two
	/// rows and both physical copies of each are dropped. Then each of the three is saved inside
	/// the same transaction.
	/// </summary>
	public bool Save(ref ESDBIndexs idxs)
	{
		bool isTransLocal = false;
		try
		{
			BeginTrans(ref isTransLocal);

			//遍历集合
			//如果集合中有需要删除的索引，则批量删除
			if (idxs.DeletedIdxs.Count > 0)
			{
				ClearFilter();
				// The first id opens an "in" filter and each further id is appended, so ids 5, 8
				// and 9 form one filter and need one Delete call.
				MainTable.SetFilter("IdxId",idxs.DeletedIdxs[0].Id,"in");
				for (int i = 1; i < idxs.DeletedIdxs.Count; i++)
				{
					MainTable.AddValue2Filter("IdxId",idxs.DeletedIdxs[i].Id);
				}
				if (!Delete(true, false, true)) { return false; }
				foreach (ESDBIndex x in idxs.DeletedIdxs)
				{
					DBHelper.DropIndex(m_oDba,x.DtName,x.Name,x.IsIndex);
					DBHelper.DropIndex(m_oDba,x.DtName + "_wi",x.Name,x.IsIndex);
				}
			}
			//新增的索引还要设置ID
			bool isNewIdx = false;
			ESDBIndex idx = null;
			for (int i = 0; i < idxs.Count; i++)
			{
				idx = idxs.Item(i);
				// Checked before the call because the inner Save with commit false never updates
				// Id_0, so a new index still reads 0 here.
				isNewIdx = idx.Id_0 == 0;
				//保存索引主表，二级表，操作数据库
				if (!Save(ref idx, false)) { return false; }
				if (isNewIdx) { idxs.AddId(idx.Id,idx.Name); }
			}
			bool retval = CommitTrans(ref isTransLocal);

			// Snapshots are taken only after a successful commit, so a rollback leaves every index
			// still flagged as changed.
			if (retval) {
				idxs.DeletedIdxs.Clear();
				foreach (ESDBIndex x in idxs) {
					x.__n517a53d11601961337305597();
				}
			}
			return retval;
		}
		catch (Exception e)
		{
			SetErr("Error in ESDBIndex.Save: " + e.Message);
			return false;
		}
		finally
		{
			EndTrans(isTransLocal);
		}
	}

	public bool Save(ref ESDBIndex x,bool commit = true)
	{
		// An unchanged index that is not deleted costs no database work.
		if (!x.IsChange && !x.IsDelete) { return true; }//没有改变也没有删除，不需要更新
		bool isTransLocal = false;
		try
		{
			//如果修改后没有无字段的索引，则索引删除
			if (x.IsDelete || x.FldCount == 0)
			{
				MainTable.ClearFilter();
				MainTable.SetFilter("IdxId",x.Id);
				//delete 过程中修改索引文件
				if (!Delete(true, true, true)) { return false; }
				DBHelper.DropIndex(m_oDba,x.DtName,x.Name,x.IsIndex);
				DBHelper.DropIndex(m_oDba,x.DtName + "_wi",x.Name,x.IsIndex);
				return true;
			}

			//id为0的一定是新索引
			//还有一种情况也是新索引:  原内存中有该主键，但是并不存在数据库中。
			//  比如：往内存数据库中的索引增加一个字段然后退出不提交数据库
			//      然后再增加该索引，此时内存数据库中依然存在该数据
			//      此时程序会把当前的更改追加到数据中
			bool isNewIdx = x.Id == 0 || !x.ExistsInDB;

			//判断主键如果为0表示新增
			if (x.Id == 0) { x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdIdxId); }
			ClearValues();
			writeIdxToMainRow(x);

			bool retval = false;
			//添加对外提交参数
			if(commit) { BeginTrans(ref isTransLocal); }
			//判断设置是新增还是更新
			if(isNewIdx) {
				retval = Add(false);
			}
			else {
				retval = Update();
				// A renamed index has its old physical copies dropped by old name, so modifyIndex
				// below can recreate them under the new name.
				if (retval && x.Name != x.Name_0) {
					DBHelper.DropIndex(m_oDba,x.DtName,x.Name_0,x.IsIndex_0);
					DBHelper.DropIndex(m_oDba,x.DtName + "_wi",x.Name_0,x.IsIndex_0);
				}
			}
			if(!retval) { return false; }
			//1.创建索引   2.重建索引  都需要执行
			//重建索引的情况下如果原索引是删除的 那么也不需要创建索引
			//原索引也可以不删除，直接修改索引内容
			if(!modifyIndex(x)) { return false; }
			retval = commit ? CommitTrans(ref isTransLocal) : true;
			//提交了数据，将所有的旧值更新到新的值 
			if (retval) {
				// Without commit the snapshot is left to the caller, which the batch Save does
				// after its own commit.
				if (commit) { x.__n517a53d11601961337305597(); }
			}
			return retval;
		}
		catch (Exception e)
		{
			SetErr("Error in ESDBIndex.Save: " + e.Message);
			return false;
		}
		finally
		{
			EndTrans(isTransLocal);
		}
	}

	/// <summary>
	/// Each index containing the field loses it and its unique flag, and only the physical indexes
	/// are then rebuilt. Save is not called here, so the ES_IdxTable and ES_IdxFld rows stay
	/// unchanged. Failures throw instead of returning false.
	/// </summary>
	internal void modifyLogicIndex(int id) {
		ClearValuesAndFilter();
		BOTable st = SubTable("ES_IdxFld");
		st.SetFilter("FldId",id);
		if (!GetList(false)) { ThrowError(ErrInfo); }
		ESDBIndexs idxs = getIdxsFromGetListResult();
		if(idxs.Count == 0) { return; }
		foreach(ESDBIndex x in idxs) {
			x.removeIdxFldForSyncField(id);
			if (x.IsUnique) { x.IsUnique = false; }
			if (!modifyIndex(x))
			{
				ThrowError(ErrInfo);
			}
		}
	}

	internal bool DeleteAll(int dtid) => Delete(dtid);

	/// <summary>
	/// Removes every index row for the table id, but no physical index is dropped here. Errors are
	/// stored through SetErr and reported as false.
	/// </summary>
	internal bool Delete(int dtid)
	{
		try
		{
			ClearValuesAndFilter();
			MainTable.SetFilter("DtId",dtid);
			return Delete(true, true, true);
		}
		catch (Exception e)
		{
			SetErr("Error in ESDBIndex.Delete: " + e.Message);
			return false;
		}
	}
} 
