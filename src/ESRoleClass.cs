/*
 * Maps role classes between item objects and the ES_RoleClass table. Each class points to its
 * parent through SuperId, so the classes form a tree. The repository copies an item into its
 * main-table buffer with WriteItem and reads buffer rows back with ReadItem. One current item is
 * shared by GetOne, Save and the GetBO_/SetBO_ hooks. Each item carries originals of Id, Name and
 * SuperId next to the edited values. Save runs a path-adjusting stored procedure inside the same
 * transaction as the insert or update.
 */
using System;
using ObraVan;

public class ESRoleClassItem : BOItem
{
	/// <summary>
	/// An Id of 0 makes Save treat the item as new and draw an id from DBHelper.GetSysId.
	/// </summary>
	public int Id;
	/// <summary>
	/// Id_0, Name_0 and SuperId_0 hold the values last read or committed, and WriteItem passes each
	/// one beside the edited value of the same column.
	/// </summary>
	public int Id_0
	{
		get { return this.idOrig; }
		internal set { this.idOrig = value; }
	}

	private int idOrig;

	public string Name = "";
	public string Name_0
	{
		get { return this.nameOrig; }
		internal set { this.nameOrig = value; }
	}

	private string nameOrig;

	public string FullName = "";
	public int SuperId;

	public int SuperId_0
	{
		get { return this.superIdOrig; }
		internal set { this.superIdOrig = value; }
	}

	private int superIdOrig;
	public string SuperFullName = "";

	public int OrdNum = 0;
	public string Path = "";

	public ESRoleClassItem()
	{
		Id_0 = 0;
		Name_0 = "";
		SuperId_0 = 0;
	}

	/// <summary>
	/// Runs only after a commit succeeds. It resets the originals to the saved values and marks the
	/// item as stored, so the next Save becomes an update. SuperId_0 is reset here as well.
	/// </summary>
	internal override void __n517a53d11601961337305597()
	{
		this.Id_0 = this.Id;
		this.Name_0 = this.Name;
		this.SuperId_0 = this.SuperId;
		this.ExistsInDB = true;
	}


}

public class ESRoleClasses : BOList<ESRoleClassItem>
{
	public ESRoleClasses()
	{
	}
}

	public class ESRoleClassRepo : BOSet
	{
		/// <summary>
		/// Shared current item: GetBO_ replaces it from buffer row 0 and SetBO_ writes it back, so
		/// GetOne and Save both pass through it.
		/// </summary>
		ESRoleClassItem current = new ESRoleClassItem();

		enum RoleClassErr
		{
			// <ERRCODE TABLE>
			Undefined = -1,
			can_not_delete_cz_sub_exist = 60102,
			not_found = 60103,
			duplicate = 60105

			// </ERRCODE TABLE>
		}

		const int ErrCodeBase = 60100;

		protected override void Init_()
		{
			//===主表
			SetMainTable("ES_RoleClass", "ES_v_RoleClass", "", "", "", "");

			AddFldInMain("ClassId", ESDataTypes.Int,
				GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
				 true, CESEnum_SysId.none,
				false);

			AddFldInMain("ClassName", ESDataTypes.Text,
				GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50,
				false);

			AddFldInMain("FullName", ESDataTypes.Text,
				GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500,
				false);

			// SuperId is linked to ClassId with the code 60102, the same value as
			// can_not_delete_cz_sub_exist.
			AddFldInMain("SuperId", ESDataTypes.Int,
				GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
				false, CESEnum_SysId.none, false, "", "ClassId", 60102);

			AddFldInMain("OrdNum", ESDataTypes.Int,
				GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
				false);

			AddFldInMain("Path", ESDataTypes.Text,
				GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200,
				false);

			AddFldInMain("UpdTime", ESDataTypes.Date,
				GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0,
				false);

			// SuperFullName and Level take a different flag set from the stored columns, and Level
			// gives the first sort key in GetList.
			AddFldInMain("SuperFullName", ESDataTypes.Text, "", "", 0,
			   false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);

			AddFldInMain("Level", ESDataTypes.Int, "", "", 0,
			   false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false);

			// ClassName plus SuperId form the alternate key, and CheckUnique fills exactly these
			// two columns.
			this.MainTable.AddAk("ClassName,SuperId");

			AddSubTable("ES_Role", "", "", "", false, Enum_SaveAction.none);

			AddFldInSub("ES_Role", "ClassId", ESDataTypes.Text, "", "", 0,
				 false, CESEnum_SysId.none, false, "", true);

			// Role rows refer to a class through ClassId, with the set-default delete action.
			AddFk("ES_Role", "ClassId", "ClassId", Enum_DelAction.setdefault);
		}



		/// <summary>
		/// Builds a new item from buffer row sp and copies each key value into its original, so a
		/// later WriteItem passes matching old and new values unless the caller edits them.
		/// </summary>
		private ESRoleClassItem ReadItem(int sp = 0)
		{
			var x = new ESRoleClassItem();
			x.ExistsInDB = true;
			x.Id = MainTable.GetFldValue<int>("ClassId", sp);
			x.Name = MainTable.GetFldValue<string>("ClassName", sp);
			x.FullName = MainTable.GetFldValue<string>("FullName", sp);
			x.SuperId = MainTable.GetFldValue<int>("SuperId", sp);
			x.OrdNum = MainTable.GetFldValue<int>("OrdNum", sp);
			x.Path = MainTable.GetFldValue<string>("Path", sp);

			x.Id_0 = x.Id;
			x.Name_0 = x.Name;
			x.SuperId_0 = x.SuperId;
			return x;
		}

		protected override void GetBO_()
		{
			current = ReadItem();
		}



	/// <summary>
	/// FullName, OrdNum and Path are written without an original value, unlike the three
	/// key-tracked fields.
	/// </summary>
	private void WriteItem(ESRoleClassItem i, int sp = 0)
	{
		MainTable.SetFldValue("ClassId", i.Id, i.Id_0, sp);
		MainTable.SetFldValue("ClassName", i.Name, i.Name_0, sp);
		MainTable.SetFldValue("FullName", i.FullName, sp);
		MainTable.SetFldValue("SuperId", i.SuperId, i.SuperId_0, sp);
		MainTable.SetFldValue("OrdNum", i.OrdNum, sp);
		MainTable.SetFldValue("Path", i.Path, sp);
	}

protected override void SetBO_()
{
	// Clears the buffer first so that only the current item's values land in row 0.
	ClearValues();
	WriteItem(current);
}

		public ESRoleClassRepo()
		{
			Init_();
		}

/// <summary>
/// Returns null when the query fails, and also when no row matches, after setting not_found;
/// otherwise row 0 becomes the current item.
/// </summary>
public ESRoleClassItem GetOne(int id)
{
	ClearValuesAndFilter();
	this.MainTable.SetFilter("ClassId", id);
	bool b = GetOne(false, "", "", true, false);
	if (!b) return null;

	if (this.MainTable.RecordNum == 0)
	{
		SetErr((int)RoleClassErr.not_found);
		return null;
	}

	GetBO_();
	return this.current;
}

public bool Save(ESRoleClassItem x)
{
	//update or insert
	bool bTran = false;
	try
	{
		BeginTrans(ref bTran);

		// An item counts as new when its Id is 0 or it was never loaded or committed; a preset
		// nonzero Id is kept on insert, and only Id 0 draws a new one.
		bool add = x.Id == 0 || !x.ExistsInDB;
		if (add)
		{
			if (x.Id == 0)
				x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdRoleClassId, 1);
		}


		this.current = x;
		SetBO_();
		bool b = false;
		if (add)
			b = Add(false, "", true);
		else
			b = Update(false, "", false, "");
		if (!b) return false;

		//=====刷新角色分类树
		cESParams Params = new cESParams();
		// The procedure receives the saved id and a comma separator before the commit, so an
		// exception there skips CommitTrans and reaches EndTrans in finally.
		Params.SetInt(0, "id", current.Id);
		Params.SetText(1, "splitChar", ",");
		String s = "exec ES_p_AdjustRoleClassPath ?,?";
		m_oDba.ExecSql(ref s, Params);
		//=====刷新角色分类树

		b = CommitTrans(ref bTran);
		if (b)
		{
			x.__n517a53d11601961337305597();
		}

		return b;
	}
	catch (Exception err)
	{
		SetErr(err);
		return false;
	}
	finally
	{
		// Runs on every exit, including the early return false after a failed Add or Update.
		EndTrans(bTran);
	}
}

public bool DeleteItem(int id)
{
	try
	{
		MainTable.ClearFilter();
		MainTable.SetFilter("ClassId", id);
		bool b = Delete(true, true, true);
		return b;
	}
	catch (Exception err)
	{
		SetErr(err);
		return false;
	}
}

public ESRoleClasses GetList()
{
	var bos = new ESRoleClasses();

	// Rows are sorted by Level then OrdNum, and each item is keyed as K plus its id, so id 7
	// becomes K7.
	bool b = GetList(true, false, "Level,OrdNum");
	if (!b) return null;

	for (int sp = 0; sp < MainTable.RecordNum; sp++)
	{
		ESRoleClassItem x = ReadItem(sp);
		bos.Add("K" + x.Id.ToString(), x);
	}
	return bos;
}

/// <summary>
/// Writes one buffer row per id in subIds, numbering OrdNum from 1 in list order: "12,5,9" gives 12
/// the value 1, 5 the value 2 and 9 the value 3. Only OrdNum is passed to Update2DB. An empty or
/// non-numeric entry makes int.Parse throw, and with no catch the exception leaves after EndTrans.
/// </summary>
public bool UpdateSubOrder(int id, String subIds)
{
	bool bTran = false;
	try
	{
		//update sub record ordnum
		MainTable.ClearValues();
		var aIds = subIds.Split(',');
		ESRoleClassItem i;
		int iId = 0;
		for (int j = 0; j < aIds.Length; j++)
		{
			iId = int.Parse(aIds[j]);
			i = new ESRoleClassItem();
			i.Id = iId;
			i.Id_0 = iId;
			i.OrdNum = j + 1;
			WriteItem(i, j);
		}
		BeginTrans(ref bTran);
		bool b = this.MainTable.Update2DB(-1, "", "OrdNum");
		if (!b) return false;

		b = CommitTrans(ref bTran);
		return b;
	}
	finally
	{
		EndTrans(bTran);
	}
}

/// <summary>
/// Builds a probe in row 0 that holds only the name and the parent, the two alternate-key columns,
/// and records duplicate when the check fails.
/// </summary>
public bool CheckUnique(int superId, String className)
{
	var o = new ESRoleClassItem();
	o.Name = className;
	o.SuperId = superId;
	WriteItem(o, 0);
	bool b = MainTable.CheckUnique();
	if (!b)
	{
		SetErr((int)RoleClassErr.duplicate);
	}
	return b;

}

}
