/*
 * Keeps entries of table ES_ResBlog (kind, title, subtitle, image, order number, type, link and
 * body) and moves them between rows and ResBlog objects. On reading, ResBlogRepo takes each row's
 * image as a file path in Img. On saving, it loads the blob column back from a file path. Save
 * picks insert or update from ExistsInDB inside a transaction. An insert first draws a new ResId
 * from the system id source, and __synOldPrimaryKey then records it in oldResId. GetAll returns
 * entries sorted by OrdNum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using ObraVan;


public class ResBlog:BOItem
{
    /// <summary>
    /// The key the row had when loaded or inserted; fFillDataToCurRow passes it alongside the
    /// current ResId when writing.
    /// </summary>
    internal int oldResId = 0;
    private int pmResId;
    private string pmKind;
    private string pmTitle;
    private string pmSubTitle;
    private string pmImg;
    private int pmOrdNum;
    /// <summary>
    /// Written to the ResType column as its int value and cast back to BlogType on load.
    /// </summary>
    private BlogType pmResType;
    private string pmUrl;
    private string pmBody;

    public int ResId
    {
        get { return pmResId; }
        set { pmResId = value; }
    }
    public string Kind
    {
        get { return pmKind; }
        set { pmKind = value; }
    }
    public string Title
    {
        get { return pmTitle; }
        set { pmTitle = value; }
    }
    public string SubTitle
    {
        get { return pmSubTitle; }
        set { pmSubTitle = value; }
    }
    public string Img
    {
        get { return pmImg; }
        set { pmImg = value; }
    }
    public int OrdNum
    {
        get { return pmOrdNum; }
        set { pmOrdNum = value; }
    }
    public BlogType ResType
    {
        get { return pmResType; }
        set { pmResType = value; }
    }
    public string Url
    {
        get { return pmUrl; }
        set { pmUrl = value; }
    }
    public string Body
    {
        get { return pmBody; }
        set { pmBody = value; }
    }
    internal override void __synOldPrimaryKey()
    {
        oldResId = ResId;
        ExistsInDB = true;
    }
}
public class ResBlogRepo:BOSet
{
    protected override void Init_()
    {
        MainTable.SetTableName("ES_ResBlog", "", "", "", "");
        MainTable.AddField("ResId", ESDataTypes.UnSigned, "", "", 0, true, CESEnum_SysId.SysIdMenuId, false, "",
            "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("Kind", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, false, "",
            "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("Title", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, false, "",
            "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("SubTitle", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, false, "",
            "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        // Img is an image column: it is read with GetFldSource and written with SetFldBlob from a
        // file name, not through GetFldValue and SetFldValue.
        MainTable.AddField("Img", ESDataTypes.Image, "", "", 0, false, CESEnum_SysId.none, false, "",
            "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("OrdNum", ESDataTypes.UnSigned, "", "", 0, false, CESEnum_SysId.none, false, "",
            "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("ResType", ESDataTypes.UnSigned, "", "", 0, false, CESEnum_SysId.none, false, "",
            "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("Url", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, false, "",
            "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        MainTable.AddField("Body", ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, false, "",
            "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
    }
    public ResBlogRepo()
    {
        Init_();
    }
    public ResBlogRepo(CESTypeConnState oConnState)
        :this()
    {
        Connect(oConnState, "", "");
    }
    /// <summary>
    /// row picks the record in the last query result; GetOne uses the default 0 and GetAll passes
    /// each index.
    /// </summary>
    private ResBlog fFillDataFromCurRow(int row = 0)
    {
        ResBlog oResBlog = new ResBlog();
        oResBlog.ResId = MainTable.GetFldValue<int>("ResId", row);
        oResBlog.oldResId = oResBlog.ResId;
        oResBlog.ExistsInDB = true;
        oResBlog.Kind = MainTable.GetFldValue<string>("Kind", row);
        oResBlog.Title = MainTable.GetFldValue<string>("Title", row);
        oResBlog.SubTitle = MainTable.GetFldValue<string>("SubTitle", row);
        // A non-blank path is renamed on disk with .jpg appended, and Img is updated to match,
        // e.g. a1 becomes a1.jpg.
        oResBlog.Img = MainTable.GetFldSource("Img", row);
        if (!string.IsNullOrWhiteSpace(oResBlog.Img))
        {
            File.Move(oResBlog.Img, oResBlog.Img + ".jpg");
            oResBlog.Img += ".jpg";
        }
       
        oResBlog.OrdNum = MainTable.GetFldValue<int>("OrdNum", row);
        oResBlog.ResType = (BlogType)MainTable.GetFldValue<int>("ResType", row);
        oResBlog.Url = MainTable.GetFldValue<string>("Url", row);
        oResBlog.Body = MainTable.GetFldValue<string>("Body", row);
        return oResBlog;
    }
    /// <summary>
    /// sFileName names the file the blob is loaded from; both callers pass only the object, so it
    /// is always derived from Img.
    /// </summary>
    private void fFillDataToCurRow(ResBlog oResBlog,string sFileName="", int row = 0)
    {
        MainTable.SetFldValue("ResId", oResBlog.ResId, oResBlog.oldResId, row);
        MainTable.SetFldValue("Kind", oResBlog.Kind, row);
        MainTable.SetFldValue("Title", oResBlog.Title, row);
        MainTable.SetFldValue("SubTitle", oResBlog.SubTitle, row);
        if (string.IsNullOrWhiteSpace(sFileName) && !string.IsNullOrWhiteSpace(oResBlog.Img))
        {
            // For chart/ paths, the part of workDir before \chart\ is kept, e.g. workDir
            // D:\app\chart\x and Img chart/a.jpg give D:\app\chart\a.jpg; other values are used as
            // given with / turned into \.
            if (oResBlog.Img.StartsWith("chart/"))
            {
                sFileName = st.loginInfo.workDir.Substring(0, st.loginInfo.workDir.IndexOf(@"\chart\")) + @"\" + oResBlog.Img.Replace("/", @"\");
            }
            else
            {
                sFileName = oResBlog.Img.Replace("/", @"\");
            }
        }
        // Called on every save, with an empty name when Img is blank.
        MainTable.SetFldBlob("Img", sFileName, row);
        MainTable.SetFldValue("OrdNum", oResBlog.OrdNum, row);
        MainTable.SetFldValue("ResType",(int)oResBlog.ResType, row);
        MainTable.SetFldValue("Url", oResBlog.Url, row);
        MainTable.SetFldValue("Body", oResBlog.Body, row);
    }
    public List<ResBlog> GetAll()
    {
        List<ResBlog> oResBlog = new List<ResBlog>();
        ClearValuesAndFilter();
        // A failed list query records the error and returns an empty list, not null.
        if (!MainTable.GetList())
        {
            SetErr(MainTable.ErrInfo);
            return oResBlog;
        }
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            oResBlog.Add(fFillDataFromCurRow(i));
        }
        // Rows are read in table order and sorted by OrdNum in memory; entries with equal OrdNum
        // keep their read order.
        return oResBlog.OrderBy(fs => fs.OrdNum).ToList();
    }
    public ResBlog GetOne(int resId)
    {
        ResBlog oResBlog = new ResBlog();
        ClearValuesAndFilter();
        MainTable.SetFilter("ResId", resId, "=");
        if (!MainTable.GetOne())
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }
        oResBlog = fFillDataFromCurRow();
        return oResBlog;
    }
    public bool Save(ResBlog blog)
    {
        bool reBeginByMe = false;
        try
        {
            // Clearing first keeps values from an earlier read or save out of the row written
            // below.
            ClearValuesAndFilter();
            BeginTrans(ref reBeginByMe);
            if (!blog.ExistsInDB)
            {
                fAdd_(blog);
            }
            else
            {
                fUpdate_(blog);
            }
            return CommitTrans(ref reBeginByMe);
        }
        catch (System.Exception er)
        {
            SetErr("Error in ResBlogRepo.Save:" + er.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(reBeginByMe);
        }
    }
    private void fAdd_(ResBlog newResBlog)
    {
        // A new id is drawn from the SysIdResId counter, replacing any ResId the caller set,
        // before the row is filled.
        newResBlog.ResId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdResId);
        fFillDataToCurRow(newResBlog);
        if (!Add(true))
        {
            ThrowError(ErrInfo);
        }
        // Records the new id in oldResId and sets ExistsInDB, so saving the same object again
        // updates the row.
        newResBlog.__synOldPrimaryKey();
    }
    private void fUpdate_(ResBlog blog)
    {
        fFillDataToCurRow(blog);
        if (!Update(true))
        {
            ThrowError(blog.ErrInfo);
        }
    }
    public bool Delete(int resId)
    {
        bool reBeginByMe = false;
        try
        {
            BeginTrans(ref reBeginByMe);
            ClearValuesAndFilter();
            MainTable.SetFilter("ResId", resId, "=");
            // A failed delete returns false before commit; EndTrans in the finally still runs.
            if (!MainTable.Delete(true))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            return CommitTrans(ref reBeginByMe);
        }
        catch (System.Exception er)
        {
            SetErr("Error in ResBlogRepo.Delete: " + er.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(reBeginByMe);
        }
    }
}
