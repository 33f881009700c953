/*
 * Keeps instant-message accounts in the ES_ImUser table of ESSystem: ESImUser holds one row's
 * values and checks a given password against the stored one with ESUser1.ValidatePwd. ESImUserRepo
 * maps the table and loads rows into ESImUser objects, by exact ImId in GetOne or by AppId in
 * GetList, which returns them in an ESImUsers list.
 */
using System;
using ObraVan;

#region 消息发送账号
//--------------------------------------
public class ESImUsers : BOList<ESImUser>
{
}

public class ESImUser : BOItem
{
    //---- im 账号
    public string ImId = "";
    public int UType = 0; //---- 默认为正式账号，0-正式 others-临时账号
    public int AppId = 0;

    //----
    public int ESUserId = 0;
    /// <summary>
    /// Holds the Pwd column whatever PwdType says; PwdType is passed alongside so ValidatePwd gets
    /// both.
    /// </summary>
    public string Pwd_md5 = "";
    /// <summary>
    /// Stays md5 until _GetBO_ sets it from the PwdType column.
    /// </summary>
    CESEnum_PwdType _PwdType = CESEnum_PwdType.md5;
    internal CESEnum_PwdType PwdType
    {
        get { return _PwdType; }
        set { _PwdType = value; }
    }
    public bool CheckPwd(string pwdUser)
    {
        bool bSucc = ESUser1.ValidatePwd(pwdUser, this.Pwd_md5, this.PwdType);
        return bSucc;
    }
}



//---------------------------------------------------
public class ESImUserRepo : BOSet
{
    public ESImUserRepo()
    {
        this.Init_();
    }
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        // Always connects to ESSystem, whatever the optional arguments hold.
        base.Connect(st, "ESSystem");
    }

    protected override void Init_()
    {
        this.SetMainTable("ES_ImUser", "", "", "", "", "ESSystem");
        this.AddFldInMain("ImId", ESDataTypes.cdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        this.AddFldInMain("UType", ESDataTypes.cdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        this.AddFldInMain("AppId", ESDataTypes.cdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        //---------
        this.AddFldInMain("ESUserId", ESDataTypes.cdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
        //---- 第三方-密文
        this.AddFldInMain("Pwd", ESDataTypes.cdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
        this.AddFldInMain("PwdType", ESDataTypes.cdtInteger, "", "", 0);
        this.AddFldInMain("UpdTime", ESDataTypes.cdtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);

    }

    //-----
    private ESImUser _GetBO_(int index = 0)
    {
        // Maps the loaded row at index; UpdTime is not read into the object.
        ESImUser imUser = new ESImUser();
        imUser.ImId = this.MainTable.GetFldValue<string>("ImId", index);
        imUser.UType = this.MainTable.GetFldValue<int>("UType", index);
        imUser.AppId = this.MainTable.GetFldValue<int>("AppId", index);
        imUser.ESUserId = this.MainTable.GetFldValue<int>("ESUserId", index);

        imUser.Pwd_md5 = this.MainTable.GetFldValue<string>("Pwd", index);
        imUser.PwdType = (CESEnum_PwdType)this.MainTable.GetFldValue<int>("PwdType", index);
        
        return imUser;
    }

    public ESImUser GetOne(string imId)
    {
        try
        {
            // Resets earlier values and filters, then matches ImId exactly; on failure the error
            // is recorded and null returned.
            this.ClearValuesAndFilter();
            this.MainTable.SetFilter("ImId", imId);
            bool bSucc = MainTable.GetOne();
            if (!bSucc)
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }

            // Reads the first loaded row, index 0.
            return _GetBO_()  ;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in ESApplicationRepo.GetOne:" + ex.Message);
            return null;
        }
    }

    //---------------------
    public ESImUsers GetList(int appId, string account="")
    {
        try
        {
            // Lists only rows of the given AppId whose UType equals the integer value of
            // ESImUserUseType.type0, narrowed by a like match on ImId when account is not empty.
            this.ClearErr();
            this.ClearValuesAndFilter();
            ESImUsers imUsers = new ESImUsers();

            this.MainTable.SetFilter("AppId", appId);
            this.MainTable.SetFilter("UType", ESImUserUseType.type0.GetHashCode());

            if (!string.IsNullOrEmpty(account))
                this.MainTable.SetFilter("ImId", account, "like");

            // Returns null with the error recorded on failure; with no matching rows the list
            // comes back empty.
            if (!this.MainTable.GetList())
            {
                SetErr(this.MainTable.ErrDescription);
                return null;
            }

            for (int i = 0; i < this.MainTable.RecordNum; i++)
            {
                imUsers.Add(_GetBO_(i));
            }
            return imUsers;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return null;
        }
    }
}
#endregion
