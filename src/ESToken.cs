/*
 * ESToken carries one row of the ES_Token table, and ESTokenRepo moves it between that table and
 * its callers through GetBO and SetBO, which read and write one row of MainTable. Create builds an
 * unsaved token and hands it to Save. Save inserts new items through Add, and for items loaded by
 * GetOne it calls Update with the column list "UserLogin,State"; UpdState is that load-then-save
 * path. Add fills in a token string, retries on duplicates, inserts, and then calls Clear to
 * delete tokens older than one hour. Failures are caught, recorded through SetErr and returned as
 * null or false rather than thrown.
 */
using System;
using System.Linq;
using ObraVan;
using Newtonsoft.Json;

[ESTableAttribute(authorize = false, preCache = true)]
public class ESToken : BOItem
{
    public string Token = "";
    public string DevName = "";
    public string UserLogin = "";
    public ESEnum_TokenState State;
    /// <summary>
    /// Not serialized to JSON. GetBO fills it from CreateTime, but on insert the stored CreateTime
    /// comes from the database time function set in SetBO and Add, not from this value.
    /// </summary>
    [JsonIgnore]
    internal DateTime createTime;

    #region "Base Functions"
    internal override void NewItemSetInitValues_(int newRecordIndex_a)
    {

    }
    #endregion
}

/// <summary>
/// ES_Token 表的增删改查操作
/// </summary>
public class ESTokenRepo : BOSet
{
    public ESTokenRepo()
    {
        Init_();
    }

    #region "Base Functions"
    protected override void Init_()
    {
        SetMainTable("ES_Token");
        AddFldInMain("Token", ESDataTypes.esVarChar, "", "", 0, true);
        AddFldInMain("DevName", ESDataTypes.esVarChar, "", "", 200);
        AddFldInMain("UserLogin", ESDataTypes.esVarChar, "", "", 50);
        AddFldInMain("State", ESDataTypes.esInt);
        AddFldInMain("CreateTime", ESDataTypes.esDateTime);
    }

    /// <summary>
    /// These untyped hooks throw; the private GetBO and SetBO below do the mapping with an explicit
    /// row index.
    /// </summary>
    protected override void GetBO_()
    {
        throw new NotSupportedException();
    }

    protected override void SetBO_()
    {
        throw new NotSupportedException();
    }

    #endregion

    private ESToken GetBO(int index = 0)
    {
        ESToken bo = new ESToken();
        // Marks the loaded item so that Save updates it instead of inserting it.
        bo.ExistsInDB = true;
        bo.Token = MainTable.GetFldValue<string>("Token", index);
        bo.DevName = MainTable.GetFldValue<string>("DevName", index);
        bo.UserLogin = MainTable.GetFldValue<string>("UserLogin", index);
        bo.State = (ESEnum_TokenState)MainTable.GetFldValue<int>("State", index);
        bo.createTime = (DateTime)MainTable.GetFldValue<DateTime>("CreateTime", index);
        return bo;
    }

    private void SetBO(ESToken bo, int index = 0)
    {
        MainTable.SetFldValue("Token", bo.Token, index);
        MainTable.SetFldValue("DevName", bo.DevName, index);
        MainTable.SetFldValue("UserLogin", bo.UserLogin, index);
        MainTable.SetFldValue("State", (int)bo.State, index);
        // CreateTime is written as plain SQL text naming the system date-time function for the
        // current DBMS, so the database stamps the row itself.
        MainTable.SetFldValue("CreateTime", SqlHelper.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime, m_oConnState.dbmsType), index, false,
            null, Enum_FldValueState.plainText);
    }

    public ESToken GetOne(string token)
    {
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("Token", token);
            // If the base lookup fails, ThrowError raises, and the catch below turns that into
            // SetErr plus a null result.
            bool b = GetOne(false);
            if (!b)
            {
                ThrowError(ErrInfo);
            }

            return GetBO(0);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESTokenRepo.GetOne:" + ex.Message);
            return null;
        }
    }

    public bool UpdState(string token, string userLogin, ESEnum_TokenState state)
    {
        // A null here means GetOne has already recorded the error, so it is passed on as false.
        ESToken bo = GetOne(token);
        if (bo == null)
        {
            return false;
        }
        bo.State = state;
        bo.UserLogin = userLogin;
        return Save(bo);

    }

    public ESToken Create(string devName)
    {
        ESToken bo = new ESToken{
            DevName = devName,
            createTime = System.DateTime.Now
        };
        if (Save(bo))
        {
            return bo;
        }

        return null;
    }

    private bool Save(ESToken bo)
    {
        bool blInTrans = false;
        try
        {
            BeginTrans(ref blInTrans);
            // Items from Create have ExistsInDB false and are inserted; items from GetOne are
            // updated.
            if (!bo.ExistsInDB)
            {
                if (!Add(bo))
                    return false;
            }
            else
            {
                SetBO(bo, 0);
                // The column list passed here names UserLogin and State, the two values UpdState
                // changes.
                if (!Update(true,"",false,"UserLogin,State"))
                {
                    ThrowError(ErrInfo);
                }
            }

            return CommitTrans(ref blInTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in ESTokenRepo.Save:" + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(blInTrans);
        }
    }

    private bool Add(ESToken bo, int multiTryCount = 0)
    {
        // A token supplied by the caller is kept; an empty one is replaced by
        // Pubfunc.RandomNumberStr(10).
        if(string.IsNullOrEmpty(bo.Token))
        {
            bo.Token = Pubfunc.RandomNumberStr(10);
        }

        SetBO(bo);
        // Overwrites the CreateTime set by SetBO with this repository's own dbFuncSpec text for
        // the system date-time.
        MainTable.SetFldValue("CreateTime", this.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), 0, false,
            null, Enum_FldValueState.plainText);

        // On a duplicate token, a new one is drawn and Add recurses with the count raised. Counts
        // 0 through 5 are tried, so there are six attempts in all before it returns false.
        if (!MainTable.CheckUnique())
        {
            // Token需要保证唯一
            bo.Token = Pubfunc.RandomNumberStr(10);
            multiTryCount++;
            if (multiTryCount > 5)
            {
                return false;
            }
            else
            {
                return Add(bo,multiTryCount);
            }
        }
        
        if (!this.Add(true, "", true))
        {
            ThrowError(ErrInfo);
        }

        // Each successful insert also purges expired tokens.
        Clear();
        return true;
    }

    public bool Clear()
    {
        bool blInTrans = false;
        try
        {
            ClearValuesAndFilter();
            BeginTrans(ref blInTrans);
            // T-SQL: removes every row whose CreateTime is more than one hour before the server
            // clock, whatever its State.
            string sql = "delete from ES_Token where CreateTime < DATEADD(HOUR,-1, getdate())";
            bool b = m_oDba.ExecSql(ref sql);
            // Success is judged by the commit alone; the ExecSql result held in b is replaced.
            b = this.CommitTrans(ref blInTrans);
            if (!b)
            {
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESTokenRepo.Delete:" + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(blInTrans);
        }
    }

    public bool Delete(string token)
    {
        bool blInTrans = false;
        try
        {
            ClearValuesAndFilter();
            BeginTrans(ref blInTrans);
            // Deletes the rows matching the token; a failed delete is raised and ends as SetErr
            // and false.
            MainTable.SetFilter("Token", token);
            bool b = Delete(true, false);
            if (!b)
            {
                ThrowError(ErrInfo);
            }
            b = this.CommitTrans(ref blInTrans);
            if (!b)
            {
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in ESTokenRepo.Delete:" + ex.Message);
            return false;
        }
        finally
        {
            EndTrans(blInTrans);
        }
    }
}
