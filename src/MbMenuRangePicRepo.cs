/*
 * Loads and saves a menu range together with its one-to-one ES_MbMenuRangePic row, which holds a
 * subtitle, a height, two colours and a background image. GetOne filters both tables on one MRId
 * and builds the object in _GetBO, which also renames the image file it receives. Save runs
 * _Insert or _Update inside a transaction according to ExistsInDB, and both fill the tables
 * through _SetBO. _SetBO turns the BgImage path into a Windows file path and hands it to
 * SetFldBlob.
 */
using System;

using ObraVan;

public class MbMenuRangePic : MbMenuRange
{
    #region properties
    private string subTitle; public string SubTitle { get { return subTitle; } set { subTitle = value; } }
    private int height; public int Height { get { return height; } set { height = value; } }
    private string bgColor; public string BgColor { get { return bgColor; } set { bgColor = value; } }
    private string fontColor; public string FontColor { get { return fontColor; } set { fontColor = value; } }
    private string bgImage; public string BgImage { get { return bgImage; } set { bgImage = value; } }
    #endregion
}

public class MbMenuRangePicRepo : MbMenuRangeRepo
{
    protected override void Init_()
    {
        base.Init_();
        this.AddSubTable("ES_MbMenuRangePic", "ES_MbMenuRangePic", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2One, "", "");
        this.AddFldInSub("ES_MbMenuRangePic", "MRId", ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_MbMenuRangePic", "SubTitle", ESDataTypes.Varchar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_MbMenuRangePic", "Height", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_MbMenuRangePic", "BgColor", ESDataTypes.Varchar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        this.AddFldInSub("ES_MbMenuRangePic", "FontColor", ESDataTypes.Varchar, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // BgImage is registered as an Image field, so it is read with GetFldSource and written
        // with SetFldBlob instead of the plain value calls.
        this.AddFldInSub("ES_MbMenuRangePic", "BgImage", ESDataTypes.Image, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
    }

    #region construct
    public MbMenuRangePicRepo() { Init_(); }
    public MbMenuRangePicRepo(CESTypeConnState connState)
        : this()
    {
        this.Connect(connState);
    }
    #endregion
    #region private
    private MbMenuRangePic _GetBO(int recNo = 0)
    {
        MbMenuRangePic ret = new MbMenuRangePic();
        MbMenuRange item = ret;
        // item is passed by ref; MRId, Title and MenuId are copied back from it below, so ret is
        // complete even if the base call replaced item.
        this._GetBO(ref item, recNo);
        BOTable oT = this.SubTable("ES_MbMenuRangePic");

        ret.ExistsInDB = true;
        ret.MRId = item.MRId;

        ret.Title = item.Title;
        ret.MenuId = item.MenuId;

        ret.SubTitle = oT.GetFldValue<string>("SubTitle", recNo);
        ret.Height = oT.GetFldValue<int>("Height", recNo);
        ret.BgColor = oT.GetFldValue<string>("BgColor", recNo);
        ret.FontColor = oT.GetFldValue<string>("FontColor", recNo);
        // GetFldSource yields a string, stored as the image path.
        ret.BgImage = oT.GetFldSource("BgImage", recNo);
        if (!string.IsNullOrWhiteSpace(ret.BgImage))
        {
            // A non-blank path is renamed on disk by appending .jpg, and the property follows it:
            // for example a path x becomes x.jpg. File.Move throws an IOException if x.jpg already
            // exists.
            System.IO.File.Move(ret.BgImage, ret.BgImage + ".jpg");
            ret.BgImage += ".jpg";
        }
        return ret;
    }

    private void _SetBO(MbMenuRangePic oBO, string allUpdTag = "", int recNo = 0)
    {
        MbMenuRange item = oBO;
        // The base overload writes the inherited fields; the picture columns follow.
        this._SetBO(ref item);
        BOTable oT = this.SubTable("ES_MbMenuRangePic");

        oT.SetFldValue("MRId", oBO.MRId, oBO.__OldMRId, recNo);

        oT.SetFldValue("SubTitle", oBO.SubTitle, recNo);
        oT.SetFldValue("Height", oBO.Height, recNo);
        oT.SetFldValue("BgColor", oBO.BgColor, recNo);
        oT.SetFldValue("FontColor", oBO.FontColor, recNo);

        // A caller-supplied allUpdTag is used as is; only when it is blank and BgImage is set is a
        // path built from BgImage.
        if (string.IsNullOrWhiteSpace(allUpdTag) && !string.IsNullOrWhiteSpace(oBO.BgImage))
        {
            // Example: with st.loginInfo.workDir "D:\app\chart\tmp" and BgImage "chart/a.png", the
            // part before "\chart\" gives "D:\app", and the result is "D:\app\chart\a.png". If
            // workDir lacks "\chart\", IndexOf returns -1 and Substring throws
            // ArgumentOutOfRangeException.
            if (oBO.BgImage.StartsWith("chart/"))
                allUpdTag = st.loginInfo.workDir.Substring(0, st.loginInfo.workDir.IndexOf("\\chart\\")) + "\\" + oBO.BgImage.Replace("/", "\\");
            else
                allUpdTag = oBO.BgImage.Replace("/", "\\");
        }
        // Called in every case with whatever allUpdTag now holds.
        oT.SetFldBlob("BgImage", allUpdTag, recNo);
    }
    #endregion

    /// <summary>
    /// 根据menu range id返回信息
    /// </summary>
    /// <param name="mRId"></param>
    /// <returns></returns>
    public MbMenuRangePic GetOne(int mRId)
    {
        MbMenuRangePic ret = new MbMenuRangePic();
        this.ClearValuesAndFilter();
        BOTable oT = this.SubTable("ES_MbMenuRangePic");
        oT.SetFilter("MRId", mRId);
        // Filters the main table and the sub-table on the same MRId, so the loaded record joins
        // the matching rows.
        MainTable.SetFilter("MRId", mRId);
        if (!this.GetOne(false, "", "", true, false))
        {
            return null;
        }

        ret = this._GetBO();
        return ret;
    }

    /// <summary>
    /// 保存Menu
    /// </summary>
    /// <param name="menu"></param>
    /// <returns></returns>
    public bool Save(MbMenuRangePic menu)
    {
        bool isHaveTrans = false;
        try
        {
            this.ClearValuesAndFilter();
            this.BeginTrans(ref isHaveTrans);

            // Objects returned by GetOne have ExistsInDB true and are updated; new ones are
            // inserted.
            if (!menu.ExistsInDB)
                this._Insert(menu);
            else
                this._Update(menu);

            return this.CommitTrans(ref isHaveTrans);
        }
        catch (Exception exp)
        {
            this.SetErr("Error in MbMenuRangePicRepo.Save:" + exp.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(isHaveTrans);
        }
    }

    #region SubSave:_Insert, _Update
    /// <summary>
    /// 新建菜单
    /// </summary>
    private void _Insert(MbMenuRangePic oBO)
    {
        // Assigns the MRId before _SetBO, so the new id reaches both tables.
        oBO.MRId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdMenuRangeId, 1, "");
        this._SetBO(oBO);
        if (!this.Add(true, "", true))
            this.ThrowError(this.ErrInfo);

        oBO.__n517a53d11601961337305597();
    }

    /// <summary>
    /// 更新菜单信息
    /// </summary>
    private void _Update(MbMenuRangePic oBO)
    {
        this._SetBO(oBO);
        // Failure is raised as an exception for Save to catch.
        if (!this.Update(true, "", false, ""))
            this.ThrowError(this.ErrInfo);
    }
    #endregion
}
