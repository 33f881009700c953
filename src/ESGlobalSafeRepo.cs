using System;
using ObraVan;

/// <summary>
/// The security rules of a database (its one ES_GlobalSafe row; linked users take those of
/// ESSystem): the password rules for logins and the rules for assigning rights.
/// </summary>
public class ESGlobalSafeRepo : BOSet
{
    public ESGlobalSafeRepo()
    {
        Init_();
    }

    protected override void Init_()
    {
        SetMainTable("ES_GlobalSafe", "", "", "", "", "");
        AddFldInMain("Id", ESDataTypes.Int, "", "", 0, true);
        AddFldInMain("ChgPwdAtFstLogin", ESDataTypes.Int);
        AddFldInMain("PwdMinLen", ESDataTypes.Int);
        AddFldInMain("PwdCharset", ESDataTypes.String, "", "", 10);
        AddFldInMain("PwdCycle", ESDataTypes.Int);
        AddFldInMain("PwdMaxDay", ESDataTypes.Int);
        AddFldInMain("ResetPwdBySMS", ESDataTypes.Int);
        AddFldInMain("AssDgnScope", ESDataTypes.Int);
        AddFldInMain("AssDgnDeptSet", ESDataTypes.Int);
        AddFldInMain("AssRWDeptSet", ESDataTypes.Int);
        AddFldInMain("AssRWRoleSet", ESDataTypes.Int);
        AddFldInMain("AssExcludeAdmin", ESDataTypes.Int);
    }

    /// <summary>Reads the rules row; false with the error when the read fails. No row leaves the table empty.</summary>
    private bool ReadRules()
    {
        ClearValuesAndFilter();
        if (MainTable.GetList(false, "", "Id", false, 1)) return true;
        SetErr(MainTable.ErrInfo);
        return false;
    }

    /// <summary>
    /// The password rules: minimum length, character classes ("000": digits, letters, other signs),
    /// change at first login, history cycle, maximum age in days and reset by SMS. A database
    /// without a rules row has none of them. Null when the read fails.
    /// </summary>
    public CESType_LoginRule GetLoginRule()
    {
        try
        {
            if (!ReadRules()) return null;
            BOTable t = MainTable;
            var r = new CESType_LoginRule();
            if (t.RecordNum == 0) return r;
            r.ChgPwdAtFstLogin = t.GetFldValue<int>("ChgPwdAtFstLogin") == 1;
            r.PwdMinLen = t.GetFldValue<int>("PwdMinLen");
            r.PwdCharset = t.GetFldValue<string>("PwdCharset");
            r.PwdCycle = t.GetFldValue<int>("PwdCycle");
            r.PwdMaxDay = t.GetFldValue<int>("PwdMaxDay");
            r.ResetPwdBySMS = t.GetFldValue<int>("ResetPwdBySMS") == 1;
            return r;
        }
        catch (Exception e)
        {
            SetErr(e);
            return null;
        }
    }

    /// <summary>The rules for assigning rights; all off for a database without a rules row. Null when the read fails.</summary>
    public CESType_AclRule GetAclRule()
    {
        try
        {
            if (!ReadRules()) return null;
            BOTable t = MainTable;
            var r = new CESType_AclRule();
            if (t.RecordNum == 0) return r;
            r.DgnScope = t.GetFldValue<int>("AssDgnScope");
            r.DgnDeptSet = t.GetFldValue<int>("AssDgnDeptSet");
            r.RWDeptSet = t.GetFldValue<int>("AssRWDeptSet");
            r.RWRoleSet = t.GetFldValue<int>("AssRWRoleSet");
            r.ExcludeAdmin = t.GetFldValue<int>("AssExcludeAdmin") == 1;
            return r;
        }
        catch (Exception e)
        {
            SetErr(e);
            return null;
        }
    }
}
