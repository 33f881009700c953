/*
 * Maps role groups to ES_RoleGroup plus a child table ES_GrpRole that holds one row per role in
 * the group. On read, the child rows are flattened into a comma-separated RoleIds string, and on
 * write that string is split back into rows. The repository keeps one current group, used by
 * GetOne, CheckUnique and Save through the GetBO_/SetBO_ hooks. Child rows are tied to their group
 * by GId with a cascading delete action.
 */
using System;
using ObraVan;

public class ESRoleGroup : BOItem
{
	public int Id;
	public int Id_0;
	public String Name;
	public String Name_0;
	public String RoleIds;

	public ESRoleGroup()
	{
		this.Id = 0;
		this.Id_0 = 0;
		this.Name = "";
		this.Name_0 = "";
		this.RoleIds = "";
	}

	internal override void __n517a53d11601961337305597()
	{
		this.Id_0 = this.Id;
		this.Name_0 = this.Name;
	}

}

public class ESRoleGroups : BOList<ESRoleGroup>
{
	public ESRoleGroups()
	{
	}
}

	public class ESRoleGroupRepo : BOSet
	{
		ESRoleGroup current = new ESRoleGroup();

		enum RoleGroupErr
		{
			//<ERRCODE TABLE>
			Undefined = -1,
			not_found = 55414
			//</ERRCODE TABLE>
		}

		const int ErrCodeBase = 55400;

		protected override void Init_()
		{
			//===主表
			SetMainTable("ES_RoleGroup", "", "", "", "", "");

			AddFldInMain("GId", ESDataTypes.Int,
			   "", "", 0,
			   true, CESEnum_SysId.none,
			   false);

			AddFldInMain("GName", ESDataTypes.Text,
			   "", "", 50,
			   false);

			AddFldInMain("UpdTime", ESDataTypes.Date,
			   "", "", 0,
			   false);
			this.MainTable.AddAk("GName");

			AddSubTable("ES_GrpRole", "", "", "", true, Enum_SaveAction.add_upd);

			AddFldInSub("ES_GrpRole", "GId", ESDataTypes.Int,
				"", "", 0,
				true, CESEnum_SysId.none,
				false, "", true);

			AddFldInSub("ES_GrpRole", "RoleId", ESDataTypes.Int,
				"", "", 0,
				true, CESEnum_SysId.none,
				false, "", true);

			AddFldInSub("ES_GrpRole", "UpdTime", ESDataTypes.Date,
				"", "", 0,
				false, CESEnum_SysId.none,
				false, "", true);

			AddFk("ES_GrpRole", "GId", "GId", Enum_DelAction.cascade);


		}

		protected override void GetBO_()
		{
			current = ReadItem();
		}


/// <summary>
/// With rolesOnly false, every ES_GrpRole row is joined, which fits a single loaded group. With
/// true, LocateInSubTable gives comma-separated child row indexes for main row sp, so "0,2" yields
/// the RoleIds of child rows 0 and 2.
/// </summary>
private ESRoleGroup ReadItem(int sp = 0, bool rolesOnly = false)
{
	var x = new ESRoleGroup();
	x.ExistsInDB = true;
	x.Id = this.MainTable.GetFldValue<int>("GId", sp);
	x.Id_0 = x.Id;
	x.Name = this.MainTable.GetFldValue<string>("GName", sp);
	x.Name_0 = x.Name;

	var tRole = SubTable("ES_GrpRole");
	if (!rolesOnly)
	{
		for (int i = 0; i < tRole.RecordNum; i++)
		{
			if (i > 0) x.RoleIds += ",";
			x.RoleIds += tRole.GetFldText("RoleId", i);
		}
	}
	else
	{
		var sIds = LocateInSubTable("ES_GrpRole", sp);
		if (sIds != "")
		{
			var a = sIds.Split(',');
			for (int i = 0; i < a.Length; i++)
			{
				if (i > 0) x.RoleIds += ",";
				x.RoleIds += tRole.GetFldText("RoleId", int.Parse(a[i]));
			}
		}
	}
	return x;
}

protected override void SetBO_()
{
	WriteItem(current);
}

/// <summary>
/// Clears the buffer even when sp is not 0. RoleIds "3,8" becomes child rows 0 and 1, each holding
/// the group's Id and one role. An empty string writes no child rows, and a non-numeric entry makes
/// int.Parse throw.
/// </summary>
private void WriteItem(ESRoleGroup o, int sp = 0)
{
	ClearValues();

	this.MainTable.SetFldValue("GId", o.Id, o.Id_0, sp);
	MainTable.SetFldValue("GName", o.Name, o.Name_0, sp);

	if (o.RoleIds != "")
	{
		BOTable t = SubTable("ES_GrpRole");
		var ss = o.RoleIds.Split(',');
		for (int i = 0; i < ss.Length; i++)
		{
			t.SetFldValue("GId", o.Id, i, false);
			t.SetFldValue("RoleId", int.Parse(ss[i]), i, false);
		}
	}
}

		public ESRoleGroupRepo()
		{
			Init_();
		}

/// <summary>
/// Shared by both GetOne overloads after they set a filter; when no row matches, it sets not_found
/// and returns null.
/// </summary>
private ESRoleGroup LoadCurrent()
{
	bool b = GetOne(false, "", "", true, false);
	if (!b) return null;
	if (MainTable.RecordNum == 0)
	{
		SetErr((int)RoleGroupErr.not_found);
		return null;
	}
	GetBO_();
	return this.current;
}

public ESRoleGroup GetOne(int id)
{
	ClearValues();
	this.MainTable.SetFilter("GId", id);
	return LoadCurrent();
}

public ESRoleGroup GetOne(String name)
{
	ClearValues();
	this.MainTable.SetFilter("GName", name);
	return LoadCurrent();
}

/// <summary>
/// Replaces the current group with x before the check; on failure it copies the table's error into
/// m_err and msg.
/// </summary>
public bool CheckUnique(ESRoleGroup x, ref String msg)
{
	current = x;
	SetBO_();
	bool b = MainTable.CheckUnique();
	if (!b)
	{
		m_err = this.MainTable.ErrInfo;
		msg = m_err.ErrDescription;
	}
	return b;
}

/// <summary>
/// With id 0, no filter is set and the base Delete(false) is used; otherwise the filter selects the
/// group by GId.
/// </summary>
public bool Delete(int id = 0)
{
	bool b = false;
	if (id == 0)
	{
		b = Delete(false);
	}
	else
	{
		MainTable.ClearFilter();
		MainTable.SetFilter("GId", id);
		b = Delete(true, true, true);
	}

	return b;
}

public bool Save(ESRoleGroup x)
{
	try
	{
		// Unlike role classes, every insert draws a new Id, even when x already has one.
		bool add = (x.Id == 0 || !x.ExistsInDB);
		if (add)
		{
			int iid = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdGroupId, 1);
			x.Id = iid;
		}
		current = x;
		SetBO_();
		bool b = false;
		if (add)
			b = Add(true);
		else
			b = Update(true, "", false, "");

		// Called once Add or Update returns, whatever the result, so the originals take x's values
		// before b is returned.
		x.__n517a53d11601961337305597();

		return b;
	}
	catch (Exception err)
	{
		SetErr(err);
		return false;
	}
}

public ESRoleGroups GetList()
{
	var bos = new ESRoleGroups();

	// Groups are keyed by name, the main table's alternate key, and each group's roles are found
	// through the rolesOnly mode.
	bool b = GetList(true, false, "");
	if (!b) return null;
	var x0 = new ESRoleGroup();
	for (int sp = 0; sp < MainTable.RecordNum; sp++)
	{
		x0 = ReadItem(sp, true);
		bos.Add(x0.Name, x0);
	}
	return bos;
}
}
