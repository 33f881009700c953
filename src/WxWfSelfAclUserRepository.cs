/*
 * Checks whether a user is linked to a workflow instance id in ES_WfSelfAcl, and can map its rows
 * to WfSelfAclUser objects. WxWfSelfAclUserRepository declares four fields on BOSet's MainTable;
 * IsShowSelf then filters on piId and UserId and reports whether any row matched.
 */
using ObraVan;
using System;

public class WfSelfAclUser 
{
	private string _PiId;
	private int _UserId;
	private int _PId;
	
	public string PiId{
		get{ return _PiId; }
		set{ _PiId = value; }
	}
	
	public int UserId{
		get{ return _UserId; }
		set{ _UserId = value; }
	}
	
	public int PId{
		get{ return _PId; }
		set{ _PId = value; }
	}
	
}
public class WxWfSelfAclUserRepository : BOSet{

	public WxWfSelfAclUserRepository(){
		Init_();		
	}

    public WxWfSelfAclUserRepository(CESTypeConnState _cts) : this() {
		Connect(_cts, "", "");
 	}
		
	protected override void Init_() {
		this.MainTable.SetTableName("ES_WfSelfAcl", "ES_v_WxWfSelfAclUser", "", "","");
		// The column is declared as "piId" while the property is PiId; filters and GetFldValue
		// must use the lower-case name.
		this.MainTable.AddField("piId", ESDataTypes.NVarChar, "", "", 0, false,CESEnum_SysId.none,false,"","");
		this.MainTable.AddField("UserId", ESDataTypes.Int, "", "", 0, false,CESEnum_SysId.none,false,"","");
		this.MainTable.AddField("PId", ESDataTypes.Int, "", "", 0, false,CESEnum_SysId.none,false,"","");
		this.MainTable.AddField("UpdTime", ESDataTypes.DateTime, "", "", 0, false,CESEnum_SysId.none,false,"","");
	}

	// 获取一条记录
	private WfSelfAclUser GetOneWfSelfAclUser(int i = 0){
		WfSelfAclUser  wn1 = new WfSelfAclUser();
		wn1.PiId=this.MainTable.GetFldValue<string>("piId",i,false);
		wn1.UserId=this.MainTable.GetFldValue<int>("UserId",i,false);
		wn1.PId=this.MainTable.GetFldValue<int>("PId",i,false);
		return wn1;
		
	}
	
	
	//针对流程个人设置是否共享的情况。判断piid 和人员id是否关联
	public bool IsShowSelf(string piId,int userId) {
		base.ClearValuesAndFilter();
		this.MainTable.SetFilter("piId", piId);
		this.MainTable.SetFilter("UserId", userId);
		
		if (this.MainTable.GetOne("")) {
			// True needs both a successful query and at least one record. A failed query sets the
			// error and also returns false, so false alone cannot tell "no link" from an error.
			if (this.MainTable.RecordNum > 0) {
				return true;
			}
		} else {
			this.SetErr(this.MainTable.ErrInfo);
		}
		return false;
	}
	
	protected override void GetBO_()
	{
	}
	
	protected override void SetBO_()
	{
	}
	
	
}
