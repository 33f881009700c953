/*
 * Stores per-user desk settings for the mobile side in table ES_MbUserSet, keyed by UserId.
 * MbUserSet holds one row's values, and MbUserSetRepository maps it to and from the table. GetOne
 * loads a row and marks the object as present in the database. Save uses that ExistsInDB flag to
 * choose insert or update inside a transaction. After an insert, __synOldPrimaryKey copies UserId
 * into UserId_0 and sets ExistsInDB, so a second Save of the same object updates instead of
 * inserting again.
 */
using System;
using ObraVan;
/// <summary>
/// 移动端用户设置(2015年4月15日)
/// </summary>
public class MbUserSet :BOItem
{
    private int pmUserId;
    /// <summary>
    /// Equal to UserId after a load or an insert.
    /// </summary>
    private int pmUserId_0;
    private string pmDeskSet;

    public new int UserId
    {
        get { return pmUserId; }
        set { pmUserId = value; }
    }
    public new int UserId_0
    {
        get { return pmUserId_0; }
        set { pmUserId_0 = value; }
    }
    public string DeskSet
    {
        get { return pmDeskSet; }
        set { pmDeskSet = value; }
    }
    internal override void __synOldPrimaryKey()
    {
        UserId_0 = UserId;
        ExistsInDB = true;
    }
}
/// <summary>
/// 移动端用户设置(2015-04-15)
/// </summary>
public class MbUserSetRepository:BOSet
{
    protected override void Init_()
    {
        MainTable.SetTableName("ES_MbUserSet", "", "", "", "");
        // UserId has no system id source (CESEnum_SysId.none), and fAdd_ assigns none, so the
        // caller must set the user id before an insert.
        MainTable.AddField("UserId", ESDataTypes.UnSigned, "", "", 0, true, CESEnum_SysId.none, false, "",
            "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("DeskSet", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, false, "",
            "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
    }
    public MbUserSetRepository()
    {
        Init_();
    }
    public MbUserSetRepository(CESTypeConnState oConnState)
        :this()
    {
        Connect(oConnState, "", "");
    }
    private MbUserSet fFillDataFromCurRow(ref MbUserSet oMbUserSet)
    {
        // Leaves the same state as __synOldPrimaryKey after an insert: UserId_0 equals UserId and
        // ExistsInDB is true, so a later Save updates.
        oMbUserSet.UserId = MainTable.GetFldValue<int>("UserId");
        oMbUserSet.UserId_0 = oMbUserSet.UserId;
        oMbUserSet.ExistsInDB = true;
        oMbUserSet.DeskSet = MainTable.GetFldValue<string>("DeskSet");
        return oMbUserSet;
    }
    private void fFillDataToCurRow(ref MbUserSet oMbUserSet)
    {
        MainTable.SetFldValue("UserId", oMbUserSet.UserId);
        MainTable.SetFldValue("DeskSet", oMbUserSet.DeskSet);
    }
    public MbUserSet GetOne(int userId)
    {
        MbUserSet oMbUserSet = new MbUserSet();
        // Clears values and filters from any earlier call on this repository, so only the UserId
        // condition narrows the lookup.
        ClearValuesAndFilter();
        MainTable.SetFilter("UserId", userId, "=");
        // A failed lookup copies the table's error here and returns null rather than an empty
        // object.
        if (!MainTable.GetOne())
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }
        oMbUserSet = fFillDataFromCurRow(ref oMbUserSet);
        return oMbUserSet;
    }
    /// <summary>
    /// Failures are thrown rather than returned, so the catch in Save records them and its finally
    /// still ends the transaction.
    /// </summary>
    private void fAdd_(MbUserSet oMbUserSet)
    {
        fFillDataToCurRow(ref oMbUserSet);
        if (!Add(true))
        {
            ThrowError(ErrInfo);
        }
        oMbUserSet.__synOldPrimaryKey();
    }
    private void fUpdate_(MbUserSet oMbUserSet)
    {
        fFillDataToCurRow(ref oMbUserSet);
        if (!Update(true))
        {
            ThrowError(oMbUserSet.ErrInfo);
        }
    }
    /// <summary>
    /// Behaves the same as the overload below; ref only lets the caller pass its variable by
    /// reference.
    /// </summary>
    public bool Save(ref MbUserSet oMbUserSet)
    {
        bool reBeginByMe = false;
        try
        {
            
            // reBeginByMe is set by BeginTrans and passed on to CommitTrans and EndTrans; the
            // finally runs EndTrans on every path, including exceptions.
            BeginTrans(ref reBeginByMe);
            if (!oMbUserSet.ExistsInDB)
            {
                fAdd_(oMbUserSet);
            }
            else
            {
                fUpdate_(oMbUserSet);
            }
            return CommitTrans(ref reBeginByMe);
        }
        catch (System.Exception er)
        {
            SetErr("Error in MbKpiRepository.Save: " + er.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(reBeginByMe);
        }
    }
    public bool Save(MbUserSet oMbUserSet)
    {
        bool reBeginByMe = false;
        try
        {
            BeginTrans(ref reBeginByMe);
            if (!oMbUserSet.ExistsInDB)
            {
                fAdd_(oMbUserSet);
            }
            else
            {
                fUpdate_(oMbUserSet);
            }
            return CommitTrans(ref reBeginByMe);
        }
        catch (System.Exception er)
        {
            SetErr("Error in MbKpiRepository.Save: " + er.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(reBeginByMe);
        }
    }
    /// <summary>
    /// Removes the row matching userId; a failed delete returns false before commit, and EndTrans
    /// in the finally still runs.
    /// </summary>
    public bool Delete(int userId)
    {
        bool reBeginByMe = false;
        try
        {
            BeginTrans(ref reBeginByMe);
            ClearValuesAndFilter();
            MainTable.SetFilter("UserId", userId, "=");
            if (!MainTable.Delete(true))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            return CommitTrans(ref reBeginByMe);
        }
        catch (System.Exception er)
        {
            SetErr("Error in MbUserSetRepository.Delete: " + er.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(reBeginByMe);
        }
    }
}
