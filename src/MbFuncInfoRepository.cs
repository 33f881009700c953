/*
 * Maps mobile function records between the ES_MbFunc table (read through the ES_v_MbFunc view) and
 * MbFuncInfo objects, and keeps their watermark settings in the ES_TmpWaterMarking sub-table.
 * Init_ declares both schemas. The readers set a filter on the shared MainTable, load rows and
 * copy them out through GetMainInfo; when asked, they also load watermark rows and attach them
 * through the SetWaterMarkingData overloads. Save and the Delete overloads run inside
 * BeginTrans/CommitTrans/EndTrans: they write or remove the main row, then remove watermark rows
 * for the function's LinkId and, if needed, add them back. Other methods query views or raw SQL
 * directly for recent functions, user access, phone-style fields and function classes. Because
 * MainTable and the sub-table keep filters between calls, each operation clears values and filters
 * before it sets its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;
using System.Drawing;
using ESBasic;
using ESBasic.ObjectManagement;
using ObraVan;
using CLMbEdit;

/// <summary>
/// 移动端功能信息仓储
/// </summary>
public class MbFuncInfoRepository : BOSet
{
    /// <summary>The main table, its view and the watermark table the repository reads and writes.</summary>
    const string T_ES_MbFunc = "ES_MbFunc", T_ES_v_MbFunc = "ES_v_MbFunc", T_ES_TmpWaterMarking = "ES_TmpWaterMarking";

    #region 初始化构造函数

    /// <summary>
    /// 初始化定义业务对象的表
    /// </summary>
    protected override void Init_()
    {
        //添加主表信息
        MainTable.SetTableName(T_ES_MbFunc, T_ES_v_MbFunc);

        /////////////////////////表 ES_MbFunc 的定义///////////////////////////////

        MainTable.AddField(TN_ES_MbFunc.FuncId, ESDataTypes.Int, "", "", 0, true, CESEnum_SysId.SysIdMbFuncId);
        // FuncNo and FuncName take their display names from the WebApi labels. FuncId above is the
        // only main field created with the key flag and a system id source.
        MainTable.AddField(TN_ES_MbFunc.FuncNo, ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_WebApi_WebApiId));
        MainTable.AddField(TN_ES_MbFunc.FuncName, ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_WebApi_WebApiName));
        // FuncNo and FuncName are passed to AddAk together as one comma-joined string.
        MainTable.AddAk(TN_ES_MbFunc.FuncNo + "," + TN_ES_MbFunc.FuncName);
        MainTable.AddField(TN_ES_MbFunc.LinkType, ESDataTypes.Int);
        MainTable.AddField(TN_ES_MbFunc.LinkId, ESDataTypes.Text);
        MainTable.AddField(TN_ES_MbFunc.OpType, ESDataTypes.Int);
        MainTable.AddField(TN_ES_MbFunc.Version, ESDataTypes.Int);
        MainTable.AddField(TN_ES_MbFunc.ListId, ESDataTypes.Int);
        // The four view columns (LinkName, ClassId, ClassName, Path) carry the same trailing true
        // flag as LinkUserName and QryOnly. GetMainInfo reads them back, but SetObjInfoToTable
        // never writes them, and Save's update field list leaves them out.
        MainTable.AddField(TN_ES_v_MbFunc.LinkName, ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField(TN_ES_v_MbFunc.ClassId, ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField(TN_ES_v_MbFunc.ClassName, ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField(TN_ES_v_MbFunc.Path, ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField(TN_ES_MbFunc.MpId, ESDataTypes.Int);
        // Icon is an attachment field whose long positional argument list ends with ".png".
        // GetMainInfo reads it with GetFldSource rather than GetFldValue, and Save includes it in
        // an update only when withIcon is true.
        MainTable.AddField(TN_ES_MbFunc.Icon, ESDataTypes.Attachment, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, ".png");
        MainTable.AddField(TN_ES_MbFunc.UpdTime, ESDataTypes.Time);
        MainTable.AddField(TN_ES_MbFunc.Enable, ESDataTypes.Int);       
        MainTable.AddField(TN_ES_MbFunc.DirectFill, ESDataTypes.Int);
        MainTable.AddField(TN_ES_MbFunc.DirectFillName, ESDataTypes.Text);
        MainTable.AddField(TN_ES_MbFunc.IsOuterLink, ESDataTypes.Int);
        MainTable.AddField(TN_ES_MbFunc.LinkUserId, ESDataTypes.Int);
        MainTable.AddField(TN_ES_MbFunc.LinkUserName, ESDataTypes.Text, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField(TN_ES_MbFunc.WaterMarkingUseType, ESDataTypes.Int);
        MainTable.AddField(TN_ES_MbFunc.WaterMarkingUseRange, ESDataTypes.Text);
        MainTable.AddField(TN_ES_MbFunc.IconProp, ESDataTypes.Text);
        MainTable.AddField(TN_ES_MbFunc.QryOnly, ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, true);
        MainTable.AddField(TN_ES_MbFunc.PrtCfg, ESDataTypes.Text);       

        /////////////////////////表 ES_TmpWaterMarking 的定义/////////////////////////////// 

        AddSubTable(T_ES_TmpWaterMarking);
        // RtId, SheetId and UseFor are the sub-table fields created with the true flag.
        // SetObjInfoToTable writes exactly these three with both a new and an old value. Every
        // sub-table field reuses the same HomeInfo display label.
        AddFldInSub(T_ES_TmpWaterMarking, TN_ES_TmpWaterMarking.RtId, ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
        AddFldInSub(T_ES_TmpWaterMarking, TN_ES_TmpWaterMarking.SheetId, ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub(T_ES_TmpWaterMarking, TN_ES_TmpWaterMarking.WaterMarkingStyle, ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub(T_ES_TmpWaterMarking, TN_ES_TmpWaterMarking.WaterMarkingContent, ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
        AddFldInSub(T_ES_TmpWaterMarking, TN_ES_TmpWaterMarking.WaterMarkingFontName, ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
        AddFldInSub(T_ES_TmpWaterMarking, TN_ES_TmpWaterMarking.WaterMarkingFontSize, ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub(T_ES_TmpWaterMarking, TN_ES_TmpWaterMarking.WaterMarkingFontColor, ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub(T_ES_TmpWaterMarking, TN_ES_TmpWaterMarking.WaterMarkingAngle, ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        // The watermark image is an attachment. It is read back with GetFldSource as a source file
        // path and written with SetFldBlob from an image string.
        AddFldInSub(T_ES_TmpWaterMarking, TN_ES_TmpWaterMarking.WaterMarkingImage, ESDataTypes.Attachment, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", false);
        AddFldInSub(T_ES_TmpWaterMarking, TN_ES_TmpWaterMarking.WaterMarkingImageFormat, ESDataTypes.Text, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub(T_ES_TmpWaterMarking, TN_ES_TmpWaterMarking.WaterMarkingOpacity, ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub(T_ES_TmpWaterMarking, TN_ES_TmpWaterMarking.WaterMarkingPosition, ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub(T_ES_TmpWaterMarking, TN_ES_TmpWaterMarking.UseFor, ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
        AddFldInSub(T_ES_TmpWaterMarking, TN_ES_TmpWaterMarking.UpdTime, ESDataTypes.Time, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub(T_ES_TmpWaterMarking, TN_ES_TmpWaterMarking.ImgWidth, ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
        AddFldInSub(T_ES_TmpWaterMarking, TN_ES_TmpWaterMarking.ImgHeight, ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
    }

    /// <summary>
    /// 构造函数，基本初始化
    /// </summary>
    public MbFuncInfoRepository()
    {
        // The constructor defines the tables first, so that Connect in the other constructor works
        // on a fully declared schema.
        this.Init_();
    }

    /// <summary>
    /// 根据连接字段构存
    /// </summary>
    /// <param name="_connstate"></param>
    public MbFuncInfoRepository(CESTypeConnState _connstate)
        : this()
    {
        // The chained this() has already run Init_, so Connect sees the finished table
        // definitions.
        this.Connect(_connstate);
    }

    #endregion

    #region 私有方法

    /// <summary>
    /// 获取主表数据
    /// </summary>
    /// <param name="rowIndex"></param>
    /// <returns></returns>
    MbFuncInfo GetMainInfo(int rowIndex = 0)
    {
        // Copies one loaded MainTable row into a new MbFuncInfo. The ListId column lands in
        // FormList. Integer flags become bools only when equal to 1, so a stored 2 reads as false.
        var returnValue = new MbFuncInfo();
        returnValue.FuncId = MainTable.GetFldValue<int>(TN_ES_MbFunc.FuncId, rowIndex);
        returnValue.FuncNo = MainTable.GetFldValue<string>(TN_ES_MbFunc.FuncNo, rowIndex);
        returnValue.FuncName = MainTable.GetFldValue<string>(TN_ES_MbFunc.FuncName, rowIndex);
        returnValue.LinkType = MainTable.GetFldValue<int>(TN_ES_MbFunc.LinkType, rowIndex);
        returnValue.LinkId = MainTable.GetFldValue<string>(TN_ES_MbFunc.LinkId, rowIndex);
        returnValue.OpType = MainTable.GetFldValue<int>(TN_ES_MbFunc.OpType, rowIndex);
        returnValue.Version = MainTable.GetFldValue<int>(TN_ES_MbFunc.Version, rowIndex);
        returnValue.FormList = MainTable.GetFldValue<int>(TN_ES_MbFunc.ListId, rowIndex);
        returnValue.LinkName = MainTable.GetFldValue<string>(TN_ES_v_MbFunc.LinkName, rowIndex);
        returnValue.ClassId = MainTable.GetFldValue<int>(TN_ES_v_MbFunc.ClassId, rowIndex);
        returnValue.ClassName = MainTable.GetFldValue<string>(TN_ES_v_MbFunc.ClassName, rowIndex);
        returnValue.Path = MainTable.GetFldValue<string>(TN_ES_v_MbFunc.Path, rowIndex);
        returnValue.MpId = MainTable.GetFldValue<int>(TN_ES_MbFunc.MpId, rowIndex);
        // The icon comes back as the attachment source converted with ToString, not as a typed
        // field value.
        returnValue.Icon = MainTable.GetFldSource(TN_ES_MbFunc.Icon, rowIndex).ToString();
        returnValue.Enable = MainTable.GetFldValue<int>(TN_ES_MbFunc.Enable, rowIndex) == 1;
        returnValue.DirectFill = MainTable.GetFldValue<int>(TN_ES_MbFunc.DirectFill, rowIndex) == 1;
        returnValue.DirectFillName = MainTable.GetFldValue<string>(TN_ES_MbFunc.DirectFillName, rowIndex);
        returnValue.IsOuterLink = MainTable.GetFldValue<int>(TN_ES_MbFunc.IsOuterLink, rowIndex) == 1;
        returnValue.LinkUserId = MainTable.GetFldValue<int>(TN_ES_MbFunc.LinkUserId, rowIndex);
        returnValue.LinkUserName = MainTable.GetFldValue<string>(TN_ES_MbFunc.LinkUserName, rowIndex);
        returnValue.WaterMarkingUseType = (CESEnum_WaterMarkingUseType)MainTable.GetFldValue<int>(TN_ES_MbFunc.WaterMarkingUseType, rowIndex);
        // When the use type is none, the stored range is ignored and reported as "". Any other
        // type returns the column as stored.
        if (returnValue.WaterMarkingUseType == CESEnum_WaterMarkingUseType.none)
        {
            returnValue.WaterMarkingUseRange = "";
        }
        else
        {
            returnValue.WaterMarkingUseRange = MainTable.GetFldValue<string>(TN_ES_MbFunc.WaterMarkingUseRange, rowIndex);
        }
        // The QryOnly column fills the RtQryOnly property.
        returnValue.RtQryOnly = MainTable.GetFldValue<int>(TN_ES_MbFunc.QryOnly, rowIndex) == 1;
        returnValue.IconProp = MainTable.GetFldValue<string>(TN_ES_MbFunc.IconProp, rowIndex);
        returnValue.PrtCfg = MainTable.GetFldValue<string>(TN_ES_MbFunc.PrtCfg, rowIndex);
        return returnValue;

    }

    /// <summary>
    /// 获取主表数据
    /// </summary>
    /// <param name="dbQry"></param>
    /// <param name="rowIndex"></param>
    /// <returns></returns>
    MbFuncInfo GetMainInfo(DBQry dbQry, int rowIndex = 0)
    {
        // Builds an entry from a DBQry row produced by GetRecent, not from MainTable. It fills
        // ObjType, Id, Name, RtId and QryId and leaves FuncId and LinkId unset. Every column read
        // here must be among those GetRecent adds to its query.
        var returnValue = new MbFuncInfo();
        returnValue.ObjType = dbQry.GetFldValue<int>(MbFuncInfoView.ObjType, rowIndex);
        returnValue.Id = dbQry.GetFldValue<int>(MbFuncInfoView.ObjId, rowIndex);
        returnValue.Name = dbQry.GetFldValue<string>(MbFuncInfoView.ObjName, rowIndex);
        // ClassId and ClassName are fixed to 0 and "" because the query rows carry no class data.
        returnValue.ClassId = 0; //传过来的查询无分类信息，暂时置为0
        returnValue.ClassName = "";
        returnValue.RtId = dbQry.GetFldValue<string>(MbFuncInfoView.RtId, rowIndex);
        returnValue.QryId = dbQry.GetFldValue<int>(MbFuncInfoView.QryId, rowIndex);        
        returnValue.RtQryOnly = dbQry.GetFldValue<int>(MbFuncInfoView.QryOnly, rowIndex) == 1;
        returnValue.FuncNo = dbQry.GetFldValue<string>(MbFuncInfoView.FuncNo, rowIndex);
        returnValue.FuncName = dbQry.GetFldValue<string>(MbFuncInfoView.FuncName, rowIndex);        
        returnValue.Icon = dbQry.GetFldSource(TN_ES_MbFunc.Icon, rowIndex).ToString();        
        returnValue.DirectFill = dbQry.GetFldValue<int>(MbFuncInfoView.DirectFill, rowIndex) == 1;
        returnValue.DirectFillName = dbQry.GetFldValue<string>(MbFuncInfoView.DirectFillName, rowIndex);
        returnValue.IconProp = dbQry.GetFldValue<string>(TN_ES_MbFunc.IconProp, rowIndex);
        // W becomes a bool from the "W" column: 0 gives false, 3 gives true.
        returnValue.W = dbQry.GetFldValue<int>("W", rowIndex) > 0;
        return returnValue;

    }

    /// <summary>
    /// 给List赋水印数据
    /// </summary>
    /// <param name="data"></param>
    void SetWaterMarkingData(ref List<MbFuncInfo> data)
    {
        // Works on watermark rows already loaded into the sub-table by the caller. Rows are not
        // reloaded here.
        BOTable subTable = null;
        subTable = SubTable(T_ES_TmpWaterMarking);
        if (subTable.RecordNum == 0)
        {
            // With no rows loaded, every item is left exactly as GetMainInfo built it.
            return;
        }

        // Compares every item with every loaded row, so the cost is items × rows. If several rows
        // share an item's LinkId as RtId, each match overwrites the last, and the last matching
        // row wins.
        foreach (var item in data)
        {
            for (int rowIndex = 0; rowIndex < subTable.RecordNum; rowIndex++)
            {
                if (item.LinkId != subTable.GetFldValue<string>(TN_ES_TmpWaterMarking.RtId, rowIndex))
                {
                    continue;
                }
                SetWaterMarkingData(item, subTable, rowIndex);
            }
        }
    }

    /// <summary>
    /// 给实体赋水印数据
    /// </summary>
    /// <param name="data"></param>
    /// <param name="rowIndex"></param>
    void SetWaterMarkingData(ref MbFuncInfo data, int rowIndex = 0)
    {
        // Unlike the list overload, this one checks no RtId. It takes the given row (row 0 by
        // default), relying on getOne having filtered the sub-table to the function's own
        // watermark.
        BOTable subTable = null;
        subTable = SubTable(T_ES_TmpWaterMarking);
        if (subTable.RecordNum == 0)
        {
            // An empty sub-table explicitly clears the watermark to null, so callers can test
            // ESWaterMarking for null.
            data.ESWaterMarking = null;
            return;
        }
        SetWaterMarkingData(data, subTable, rowIndex);
    }

    /// <summary>
    /// 赋水印数据
    /// </summary>
    /// <param name="data"></param>
    /// <param name="subTable"></param>
    /// <param name="rowIndex"></param>
    void SetWaterMarkingData(MbFuncInfo data, BOTable subTable, int rowIndex = 0)
    {
        // Each call builds a new ESWaterMarking from a single sub-table row and replaces whatever
        // the function held before.
        var eSWaterMarking = new ESWaterMarking();
        eSWaterMarking.RtId = subTable.GetFldValue<string>(TN_ES_TmpWaterMarking.RtId, rowIndex);
        eSWaterMarking.SheetId = subTable.GetFldValue<int>(TN_ES_TmpWaterMarking.SheetId, rowIndex);
        eSWaterMarking.UseFor = (CESEnum_WaterMarkingUseFor)subTable.GetFldValue<int>(TN_ES_TmpWaterMarking.UseFor, rowIndex);
        eSWaterMarking.WaterMarking.Type = subTable.GetFldValue<int>(TN_ES_TmpWaterMarking.WaterMarkingStyle, rowIndex);
        eSWaterMarking.WaterMarking.Word = subTable.GetFldValue<string>(TN_ES_TmpWaterMarking.WaterMarkingContent, rowIndex);
        eSWaterMarking.WaterMarking.FontName = subTable.GetFldValue<string>(TN_ES_TmpWaterMarking.WaterMarkingFontName, rowIndex);
        eSWaterMarking.WaterMarking.FontSize = subTable.GetFldValue<int>(TN_ES_TmpWaterMarking.WaterMarkingFontSize, rowIndex);
        eSWaterMarking.WaterMarking.Angle = subTable.GetFldValue<int>(TN_ES_TmpWaterMarking.WaterMarkingAngle, rowIndex);
        eSWaterMarking.WaterMarking.Opacity = subTable.GetFldValue<int>(TN_ES_TmpWaterMarking.WaterMarkingOpacity, rowIndex);
        // The font colour is stored as a packed ARGB int and unpacked with Color.FromArgb. For
        // example, -16777216 (0xFF000000) gives opaque black. SetObjInfoToTable packs it back with
        // ToArgb.
        eSWaterMarking.WaterMarking.FontColor = Color.FromArgb(subTable.GetFldValue<int>(TN_ES_TmpWaterMarking.WaterMarkingFontColor, rowIndex));
        eSWaterMarking.WaterMarking.ImageFormat = subTable.GetFldValue<string>(TN_ES_TmpWaterMarking.WaterMarkingImageFormat, rowIndex);
        eSWaterMarking.WaterMarking.Position = subTable.GetFldValue<int>(TN_ES_TmpWaterMarking.WaterMarkingPosition, rowIndex);
        // For an attachment, GetFldSource yields a file path. ImagePath is set only when that path
        // is non-empty; otherwise ImagePath stays unset.
        string strFile = subTable.GetFldSource(TN_ES_TmpWaterMarking.WaterMarkingImage, rowIndex);
        if (!string.IsNullOrEmpty(strFile))
        {
            // The copy's name is a random number followed directly by ImageFormat, with no
            // separator added, and it is placed under m_sSourceFilePath.
            string npAttaName = Pubfunc.RandomNo() + eSWaterMarking.WaterMarking.ImageFormat;
            string destFilePath = m_sSourceFilePath + npAttaName;
            ESWaterMarking.CpOneFile(strFile, destFilePath);
            eSWaterMarking.WaterMarking.ImagePath = destFilePath;
        }
        eSWaterMarking.WaterMarking.ImgWidth = subTable.GetFldValue<int>(TN_ES_TmpWaterMarking.ImgWidth, rowIndex);
        eSWaterMarking.WaterMarking.ImgHeight = subTable.GetFldValue<int>(TN_ES_TmpWaterMarking.ImgHeight, rowIndex);
        data.ESWaterMarking = eSWaterMarking;
    }
    #endregion

    #region 公共方法
    /// <summary>
    /// 获取列表
    /// </summary>
    /// <returns></returns>
    public List<MbFuncInfo> GetList(bool moreInfo = false)
    {
        // ClearErr comes first so an error left from an earlier call is not reported for this one.
        // A null return means failure, while an empty list means no rows.
        ClearErr();

        List<MbFuncInfo> data = new List<MbFuncInfo>();

        // Clears filters left by earlier calls, so the list covers every function row, enabled or
        // not.
        ClearValuesAndFilter();
        if (!MainTable.GetList())
        {
            SetErr(this.MainTable.ErrInfo);
            return null;
        }

        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            data.Add(GetMainInfo(i));
        }

        //水印
        if (moreInfo && data.Count > 0)
        {
            BOTable subTable = null;
            subTable = SubTable(T_ES_TmpWaterMarking);
            // Loads all App-use rows without an RtId filter. The per-function match by LinkId
            // happens in memory in SetWaterMarkingData.
            subTable.ClearValuesAndFilter();
            subTable.SetFilter(TN_ES_TmpWaterMarking.UseFor, CESEnum_WaterMarkingUseFor.App);
            if (!subTable.GetList())
            {
                SetErr(subTable.ErrInfo);
                return null;
            }

            //水印赋值到data
            SetWaterMarkingData(ref data);
        }

        return data;
    }

    //获取最近使用的功能Id
    public string GetRecentFuncIds(int userId, int num = 4)
    {
        // Uses its own DBQry on the current connection state, so MainTable's filters and rows are
        // not touched.
        DBQry dbQry = new DBQry();
        dbQry.Connect(m_oConnState);
        dbQry.SetTableName(MbFuncInfoView.ES_v_WxFuncRecent);
        dbQry.AddField(MbFuncInfoView.FuncId, ESDataTypes.Int);
        dbQry.AddField(MbFuncInfoView.OrdNum, ESDataTypes.Int);
        dbQry.AddField(MbFuncInfoView.UserId, ESDataTypes.Int);
        dbQry.SetFilter(MbFuncInfoView.UserId, userId);
        // Sorts by OrdNum and passes num to GetList, so at most num of the user's most recent
        // entries are read.
        dbQry.SetOrderFld(MbFuncInfoView.OrdNum, true);
        if (!dbQry.GetList(0, false, num))
        {
            this.SetErr(dbQry.ErrInfo);
            // Returns "" both on failure and when the user has no entries. ErrInfo tells the two
            // apart.
            return "";
        }

        string ids = "";
        for (int i = 0; i < dbQry.RecordNum; i++)
        {
            int funcId = dbQry.GetFldValue<int>(MbFuncInfoView.FuncId, i);
            // Appends each FuncId to a string separated by commas.
            Pubfunc.f_appItemToList(funcId.ToString(), ref ids, ",", false);
        }
        return ids;
    }


    /// <summary>
    /// 获取微菜单
    /// </summary>
    /// <returns></returns>
    public List<MbFuncInfo> GetRecent(int userId, int num = 4)
    {
        // Works in three steps. It reads the user's most recent entries, finds which of their ids
        // the user may access through ES_v_BoAclUser, and then keeps only the accessible entries
        // in their original order.
        DBQry dbQry = new DBQry();
        dbQry.Connect(m_oConnState);
        dbQry.SetTableName(MbFuncInfoView.ES_v_WxFuncRecent);
        dbQry.AddField(MbFuncInfoView.ObjType, ESDataTypes.Int);
        dbQry.AddField(MbFuncInfoView.ObjId, ESDataTypes.Int);
        dbQry.AddField(MbFuncInfoView.OrdNum, ESDataTypes.Int);
        dbQry.AddField(MbFuncInfoView.ObjName, ESDataTypes.Text);
        dbQry.AddField(MbFuncInfoView.RtId, ESDataTypes.Text);
        dbQry.AddField(MbFuncInfoView.UserId, ESDataTypes.Int);
        dbQry.AddField(MbFuncInfoView.QryOnly, ESDataTypes.Int);
        dbQry.AddField(MbFuncInfoView.QryId, ESDataTypes.Int);
        dbQry.AddField(MbFuncInfoView.FuncName, ESDataTypes.Text);
        dbQry.AddField(MbFuncInfoView.FuncNo, ESDataTypes.Text);
        dbQry.AddField(MbFuncInfoView.Icon, ESDataTypes.Attachment);
        dbQry.AddField(MbFuncInfoView.IconProp, ESDataTypes.Text);
        dbQry.AddField(MbFuncInfoView.DirectFill, ESDataTypes.Int);
        dbQry.AddField(MbFuncInfoView.DirectFillName, ESDataTypes.Text);
        // "W" is added by name alone; GetMainInfo(DBQry) turns it into a bool.
        dbQry.AddField("W", ESDataTypes.Int);
        dbQry.AddField(TN_ES_MbFunc.OpType, ESDataTypes.Int);
        dbQry.SetFilter(MbFuncInfoView.UserId, userId);
        dbQry.SetOrderFld(MbFuncInfoView.OrdNum, true);
        // PageSize with GetFirstPage limits the result to the first num rows in OrdNum order. With
        // the default, that is 4.
        dbQry.PageSize = num;
        if (!dbQry.GetFirstPage())
        {
            this.SetErr(dbQry.ErrInfo);
            return null;
        }
        // No recent entries gives an empty list rather than null, so null still signals only a
        // query error.
        if (dbQry.RecordNum <= 0)
        {
            return new List<MbFuncInfo>();
        }
        // Collects the recent ObjIds as a comma-separated string, used for the IN filter of the
        // access query below.
        string funcIds = "";
        for (int i = 0; i < dbQry.RecordNum; i++)
        {
            int funcId = dbQry.GetFldValue<int>(MbFuncInfoView.ObjId, i);
            Pubfunc.f_appItemToList(funcId.ToString(), ref funcIds, ",", false);
        }
        DBQry dbAclQry = new DBQry();
        dbAclQry.Connect(m_oConnState);
        dbAclQry.SetTableName(MbFuncInfoView.ES_v_BoAclUser);
        dbAclQry.AddField(MbFuncInfoView.ObjId, ESDataTypes.Int);
        dbAclQry.AddField(MbFuncInfoView.UserId, ESDataTypes.Int);
        dbAclQry.SetFilter(MbFuncInfoView.UserId, userId);
        // Restricts the access view to this user and to the recent ids only, so the second query
        // returns at most as many ids as the first.
        dbAclQry.SetFilterIn(MbFuncInfoView.ObjId, funcIds);
        if (!dbAclQry.GetList())
        {
            this.SetErr(dbAclQry.ErrInfo);
            return null;
        }
        if (dbAclQry.RecordNum <= 0)
        {
            // If none of the recent functions is accessible, the result is an empty list.
            return new List<MbFuncInfo>();
        }
        string funcIdsAcl = "";
        for (int i = 0; i < dbAclQry.RecordNum; i++)
        {
            int funcId = dbAclQry.GetFldValue<int>(MbFuncInfoView.ObjId, i);
            Pubfunc.f_appItemToList(funcId.ToString(), ref funcIdsAcl, ",", false);
        }

        List<MbFuncInfo> data = new List<MbFuncInfo>();
        // Walks the first query's rows rather than the access rows so the OrdNum order is kept.
        // For example, recent ids 5, 8, 2 with access to 8 and 2 give entries 8 then 2.
        for (int i = 0; i < dbQry.RecordNum; i++)
        {
            int funcId = dbQry.GetFldValue<int>(MbFuncInfoView.ObjId, i);
            if (!Pubfunc.f_itemExists(funcId.ToString(), funcIdsAcl, ","))
            {
                continue;
            }
            data.Add(GetMainInfo(dbQry, i));
        }
        return data;
    }

    /// <summary>
    /// 用户是否有该功能
    /// </summary>
    /// <param name="rtId"></param>
    /// <param name="userId"></param>
    /// <returns></returns>
    public bool UserHasHunc(string rtId, int userId)
    {
        // The two parameters are filled by position, 0 for RtId and 1 for UserId, for SelectTable
        // on ES_v_WxFunc.
        cESParams dbParams = new cESParams();
        dbParams.SetText(0, TN_ES_v_MbFunc.RtId, rtId);
        dbParams.SetInt(1, TN_ES_v_MbFunc.UserId, userId);
        var dbRs = this.m_oDba.SelectTable(MbFuncInfoView.ES_v_WxFunc, TN_ES_v_MbFunc.ObjId, dbParams, null);
        // A database error is copied into m_err and reported as false, the same value as "no
        // access". Callers must check the error to tell the two apart.
        if (this.m_oDba.errNumber != 0)
        {
            this.m_err.SetError(this.m_oDba.errNumber, this.m_oDba.errDescription, "", CESEnum_ErrType.Customed);
            return false;
        }
        if (dbRs.eof)
        {
            return false;
        }
        // True only when at least one view row matches both the RtId and the user.
        return dbRs.rowCount > 0;
    }

    /// <summary>
    /// 通过Id获取对象
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public MbFuncInfo GetOne(int id = 0, bool moreInfo = false)
    {
        // With the default id of 0, the filter is FuncId = 0.
        ClearErr();

        ClearValuesAndFilter();
        // Only the filter differs between GetOne and GetFuncInfoByLinkId; loading and watermark
        // handling are shared in getOne.
        MainTable.SetFilter(TN_ES_MbFunc.FuncId, id);

        //执行查询
        return getOne(moreInfo);

    }

    /// <summary>
    /// Expects the caller to have cleared MainTable and set its filter. It returns null, with the
    /// error set, when no row loads.
    /// </summary>
    MbFuncInfo getOne(bool moreInfo = false)
    {
        MbFuncInfo returnValue = new MbFuncInfo();
        if (!MainTable.GetOne())
        {
            SetErr(MainTable.ErrInfo);
            return null;
        }
        returnValue = GetMainInfo();
        // The watermark is loaded only when requested and when the use type is not none. A none
        // function keeps the ESWaterMarking that GetMainInfo left.
        if (moreInfo && returnValue.WaterMarkingUseType != CESEnum_WaterMarkingUseType.none)
        {
            BOTable subTable = null;
            subTable = SubTable(T_ES_TmpWaterMarking);
            subTable.ClearValuesAndFilter();
            // For the system type, the filter is RtId = "" with no UseFor filter. For any other
            // type, it is the function's own LinkId and App use, which matches the rows Save
            // writes.
            if (returnValue.WaterMarkingUseType == CESEnum_WaterMarkingUseType.system)
            {
                subTable.SetFilter(TN_ES_TmpWaterMarking.RtId, "");
            }
            else
            {
                subTable.SetFilter(TN_ES_TmpWaterMarking.RtId, returnValue.LinkId);
                subTable.SetFilter(TN_ES_TmpWaterMarking.UseFor, CESEnum_WaterMarkingUseFor.App);
            }

            // If the function row was found but the watermark row was not, the whole call returns
            // null.
            if (!subTable.GetOne())
            {
                SetErr(subTable.ErrInfo);
                return null;
            }
            //水印赋值到data
            SetWaterMarkingData(ref returnValue);
        }

        return returnValue;
    }

    /// <summary>
    /// 通过LinkId获取对象
    /// </summary>
    /// <param name="linkId"></param>
    /// <returns></returns>
    public MbFuncInfo GetFuncInfoByLinkId(string linkId = "", bool moreInfo = false)
    {
        // Clears the previous filter and selects by LinkId instead of FuncId; the rest runs
        // through getOne.
        ClearErr();

        ClearValuesAndFilter();
        MainTable.SetFilter(TN_ES_MbFunc.LinkId, linkId);

        //执行查询
        return getOne(moreInfo);

    }

    /// <summary>
    /// 功能实体赋值到表
    /// </summary>
    /// <param name="data"></param>
    /// <param name="rowIndex"></param>
    void SetObjInfoToTable(MbFuncInfo data, int rowIndex = 0)
    {
        // Writes a function into row rowIndex of MainTable. FuncId is passed as both new and old
        // value, while the other fields get only a new value. Bools are stored as 1/0, matching
        // the == 1 test in GetMainInfo.
        MainTable.SetFldValue(TN_ES_MbFunc.FuncId, data.FuncId, data.FuncId, rowIndex);
        MainTable.SetFldValue(TN_ES_MbFunc.FuncNo, data.FuncNo, rowIndex);
        MainTable.SetFldValue(TN_ES_MbFunc.FuncName, data.FuncName, rowIndex);
        MainTable.SetFldValue(TN_ES_MbFunc.LinkType, data.LinkType, rowIndex);
        MainTable.SetFldValue(TN_ES_MbFunc.LinkId, data.LinkId, rowIndex);
        MainTable.SetFldValue(TN_ES_MbFunc.OpType, data.OpType, rowIndex);
        MainTable.SetFldValue(TN_ES_MbFunc.Version, data.Version, rowIndex);
        MainTable.SetFldValue(TN_ES_MbFunc.ListId, data.FormList, rowIndex);
        MainTable.SetFldValue(TN_ES_MbFunc.MpId, data.MpId, rowIndex);
        // The icon goes in with an empty value and the icon string as the extra argument. Save
        // skips this field on update unless withIcon is true.
        MainTable.SetFldValue(TN_ES_MbFunc.Icon, "", rowIndex, false, data.Icon);
        MainTable.SetFldValue(TN_ES_MbFunc.Enable, data.Enable ? 1 : 0, rowIndex);
        MainTable.SetFldValue(TN_ES_MbFunc.DirectFill, data.DirectFill ? 1 : 0, rowIndex);
        MainTable.SetFldValue(TN_ES_MbFunc.DirectFillName, data.DirectFillName, rowIndex);
        MainTable.SetFldValue(TN_ES_MbFunc.IsOuterLink, data.IsOuterLink ? 1 : 0, rowIndex);
        MainTable.SetFldValue(TN_ES_MbFunc.LinkUserId, data.LinkUserId, rowIndex);
        MainTable.SetFldValue(TN_ES_MbFunc.WaterMarkingUseType, data.WaterMarkingUseType, rowIndex);
        MainTable.SetFldValue(TN_ES_MbFunc.WaterMarkingUseRange, data.WaterMarkingUseRange, rowIndex);
        MainTable.SetFldValue(TN_ES_MbFunc.IconProp, data.IconProp, rowIndex);
        MainTable.SetFldValue(TN_ES_MbFunc.PrtCfg, data.PrtCfg, rowIndex);
    }

    /// <summary>
    /// 水印实体赋值到表
    /// </summary>
    /// <param name="data"></param>
    /// <param name="rowIndex"></param>
    void SetObjInfoToTable(ESWaterMarking data, int rowIndex = 0)
    {
        // The literal names the same sub-table as T_ES_TmpWaterMarking.
        var subTable = SubTable("ES_TmpWaterMarking");
        // RtId is written with OldRtId as its old value. SheetId is always 0 for both.
        subTable.SetFldValue(TN_ES_TmpWaterMarking.RtId, data.RtId, data.OldRtId, rowIndex);
        subTable.SetFldValue(TN_ES_TmpWaterMarking.SheetId, 0, 0, rowIndex);
        subTable.SetFldValue(TN_ES_TmpWaterMarking.WaterMarkingStyle, data.WaterMarking.Type, rowIndex);
        subTable.SetFldValue(TN_ES_TmpWaterMarking.WaterMarkingContent, data.WaterMarking.Word, rowIndex);
        subTable.SetFldValue(TN_ES_TmpWaterMarking.WaterMarkingFontName, data.WaterMarking.FontName, rowIndex);
        subTable.SetFldValue(TN_ES_TmpWaterMarking.WaterMarkingFontSize, data.WaterMarking.FontSize, rowIndex);
        subTable.SetFldValue(TN_ES_TmpWaterMarking.WaterMarkingFontColor, data.WaterMarking.FontColor.ToArgb(), rowIndex);
        subTable.SetFldValue(TN_ES_TmpWaterMarking.WaterMarkingAngle, data.WaterMarking.Angle, rowIndex);
        // When a local image path is set, the file is loaded as a Bitmap and turned into a string
        // by GetImageStr. That string is stored as a blob, and an empty string stores a null field
        // instead.
        if (!string.IsNullOrEmpty(data.WaterMarking.ImagePath))
        {
            data.WaterMarking.Image = new Bitmap(data.WaterMarking.ImagePath);
            string imageStr = ESWaterMarking.GetImageStr(data.WaterMarking.Image, data.WaterMarking.ImageFormat);
            if (string.IsNullOrEmpty(imageStr))
            {
                subTable.SetFldValue(TN_ES_TmpWaterMarking.WaterMarkingImage, null, rowIndex, false, null, Enum_FldValueState.isNull);
            }
            else
            {
                subTable.SetFldBlob(TN_ES_TmpWaterMarking.WaterMarkingImage, imageStr, rowIndex);
            }
            // After this, WaterMarking.Image still refers to the disposed bitmap and must not be
            // drawn from.
            data.WaterMarking.Image.Dispose();
        }
        else
        {
            // Without an image path, the image field is written as null, so a saved watermark
            // drops any earlier image.
            subTable.SetFldValue(TN_ES_TmpWaterMarking.WaterMarkingImage, null, rowIndex, false, null, Enum_FldValueState.isNull);
        }
        subTable.SetFldValue(TN_ES_TmpWaterMarking.WaterMarkingImageFormat, data.WaterMarking.ImageFormat, rowIndex);
        subTable.SetFldValue(TN_ES_TmpWaterMarking.WaterMarkingOpacity, data.WaterMarking.Opacity, rowIndex);
        subTable.SetFldValue(TN_ES_TmpWaterMarking.WaterMarkingPosition, data.WaterMarking.Position, rowIndex);
        // UseFor is stored as its int value, as both new and old value, matching the true flag
        // given to UseFor in Init_.
        subTable.SetFldValue(TN_ES_TmpWaterMarking.UseFor, (int)data.UseFor, (int)data.UseFor, rowIndex);
        subTable.SetFldValue(TN_ES_TmpWaterMarking.ImgWidth, data.WaterMarking.ImgWidth, rowIndex);
        subTable.SetFldValue(TN_ES_TmpWaterMarking.ImgHeight, data.WaterMarking.ImgHeight, rowIndex);
    }

    /// <summary>
    /// 保存.
    /// </summary>
    /// <param name="x">功能实体</param>
    /// <param name="withIcon">是否更新图标</param>
    /// <param name="withWaterMarking">是否更新水印</param>
    /// <returns></returns>
    public bool Save(ref MbFuncInfo x, bool withIcon = true, bool withWaterMarking = true)
    {
        //事务
        bool beginOutTrans = false;
        // BeginTrans sets beginOutTrans, which goes to CommitTrans on success and to EndTrans in
        // finally. Every early return false therefore also passes through EndTrans without a
        // commit.
        try
        {
            this.BeginTrans(ref beginOutTrans);

            // Clears leftover filters and values, then puts x into row 0. Both the insert and the
            // update work on that row.
            ClearValuesAndFilter();
            this.SetObjInfoToTable(x, 0);
            // A FuncId of 0 means a new function. After the insert, the generated id is read back
            // from row 0 into x, which is why x is passed by ref.
            if (x.FuncId == 0)
            {
                if (!MainTable.Add2DB(-1, "", true, -1, false, true))
                    return false;
                x.FuncId = this.MainTable.GetFldValue<int>(TN_ES_MbFunc.FuncId, 0);
            }
            else
            {
                // The update writes only these columns. FuncId, the view columns and LinkUserName
                // are never changed here, and Icon is added only when withIcon is true.
                string updateFldIds = TN_ES_MbFunc.FuncNo + "," + TN_ES_MbFunc.FuncName + "," + TN_ES_MbFunc.LinkType + "," + TN_ES_MbFunc.LinkId
                    + "," + TN_ES_MbFunc.OpType + "," + TN_ES_MbFunc.Version + "," + TN_ES_MbFunc.ListId + "," + TN_ES_MbFunc.MpId
                      + "," + TN_ES_MbFunc.Enable + "," + TN_ES_MbFunc.DirectFill + "," + TN_ES_MbFunc.IsOuterLink + "," + TN_ES_MbFunc.LinkUserId
                      + "," + TN_ES_MbFunc.WaterMarkingUseType + "," + TN_ES_MbFunc.WaterMarkingUseRange + "," + TN_ES_MbFunc.DirectFillName + "," + TN_ES_MbFunc.IconProp
                      + "," + TN_ES_MbFunc.PrtCfg;
                if (withIcon)
                {
                    updateFldIds += "," + TN_ES_MbFunc.Icon;
                }

                if (!this.MainTable.Update2DB(-1, "", updateFldIds))
                {
                    this.SetErr(this.MainTable.ErrInfo);
                    return false;
                }
            }

            // With withWaterMarking set, the function's App-use watermark rows are always removed
            // first. New rows are added only for the custom type, so switching to none or system
            // leaves no App row for this LinkId.
            if (withWaterMarking)
            {
                //先删除水印信息
                if (!this.DeleteWaterMarking(x.LinkId))
                {
                    return false;
                }
                // The new row is keyed by x.ESWaterMarking.RtId, while the delete uses x.LinkId.
                // They must agree for the next Save or getOne to find the row. ESWaterMarking must
                // be non-null for the custom type, or the resulting exception turns into a false
                // return.
                if (x.WaterMarkingUseType == CESEnum_WaterMarkingUseType.custom)
                {
                    //新增水印信息
                    if (!this.AddWaterMarking(x.ESWaterMarking))
                    {
                        return false;
                    }
                }
            }
            return this.CommitTrans(ref beginOutTrans);
        }
        catch (Exception e)
        {
            // An exception anywhere in the transaction is reported as a custom error with this
            // method's name and returns false.
            SetErr("Error in MbFuncInfoRepository.Save: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(beginOutTrans);
            // A MainTable error overrides whatever SetErr recorded earlier, so the caller sees the
            // table's own error detail.
            if (MainTable.ErrNumber != 0)
            {
                SetErr(MainTable.ErrInfo);
            }
        }
    }

    /// <summary>
    /// 删除.
    /// </summary>
    /// <param name="rtId">LinkId</param>
    /// <returns></returns>
    public bool Delete(string rtId)
    {
        bool beginOutTrans = false;
        try
        {
            this.BeginTrans(ref beginOutTrans);

            // Loads every function row that shares the given LinkId; more than one row is deleted
            // if present.
            ClearValuesAndFilter();
            MainTable.SetFilter(TN_ES_MbFunc.LinkId, rtId);
            MainTable.GetList();
            // Rows are copied out before any delete because Delete(MbFuncInfo) clears and
            // re-filters MainTable, which would change the rows being read.
            List<MbFuncInfo> items = new List<MbFuncInfo>();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                items.Add(GetMainInfo(i));
            }
            foreach (MbFuncInfo item in items)
            {
                // The first failed item stops the loop and returns false without a commit, and
                // EndTrans runs in finally.
                if (!this.Delete(item))
                {
                    return false;
                }
            }

            return this.CommitTrans(ref beginOutTrans);
        }
        catch (Exception e)
        {
            SetErr("Error in MbFuncInfoRepository.Delete: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(beginOutTrans);
            if (MainTable.ErrNumber != 0)
            {
                SetErr(MainTable.ErrInfo);
            }
        }
    }

    /// <summary>
    /// 删除功能下所有相关子对象
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    private bool Delete(MbFuncInfo item)
    {
        // Deletes one function inside a transaction. Dependent data goes first (form list, then
        // scenarios), then the function row, then its App-use watermark rows.
        bool beginOutTrans = false;
        try
        {
            this.BeginTrans(ref beginOutTrans);

            // A null item, as from a failed GetOne in Delete(int), returns false. This check runs
            // after BeginTrans, so finally still calls EndTrans.
            if (item == null)
            {
                return false;
            }
            // A positive FormList means a linked form list, which is deleted through
            // MbListRepository joined to the same dba.
            if (item.FormList > 0)
            {
                MbListRepository _listRep = new MbListRepository(st);
                _listRep.JoinTrans(dba);
                if (!_listRep.Delete(item.FormList))
                {
                    // Failures of the child repositories are thrown, so the catch below records
                    // their description with this method's prefix.
                    throw new Exception(_listRep.ErrDescription);
                }
            }

            //删除场景（内含数据采集处理）
            MbScenarioRepository scenarioRepository = new MbScenarioRepository(st);
            scenarioRepository.JoinTrans(this);
            // A null scenario list counts as an error and stops the delete before the function row
            // is touched.
            List<MbScenario> scenarioList = scenarioRepository.GetAll(item.FuncId);
            if (scenarioList == null)
            {
                SetErr(scenarioRepository.ErrInfo);
                return false;
            }
            if (scenarioList != null)
            {
                foreach (var scenario in scenarioList)
                {
                    if (!scenarioRepository.Delete(scenario))
                    {
                        throw new Exception(scenarioRepository.ErrDescription);
                    }
                }
            }

            // Re-filters MainTable by FuncId alone so that only this function's row is deleted.
            ClearValuesAndFilter();
            MainTable.SetFilter(TN_ES_MbFunc.FuncId, item.FuncId);
            if (!MainTable.Delete(true))
            {
                SetErr(scenarioRepository.ErrInfo);
                return false;
            }

            // Watermark rows are removed by LinkId after the function row.
            if (!DeleteWaterMarking(item.LinkId))
            {
                return false;
            }

            return this.CommitTrans(ref beginOutTrans);
        }
        catch (Exception e)
        {
            SetErr("Error in MbFuncInfoRepository.Delete: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(beginOutTrans);
            if (MainTable.ErrNumber != 0)
            {
                SetErr(MainTable.ErrInfo);
            }
        }
    }

    /// <summary>
    /// 通过Id删除
    /// </summary>
    /// <param name="funcId">标识</param>
    /// <returns></returns>
    public bool Delete(int funcId)
    {
        bool beginOutTrans = false;
        try
        {
            this.BeginTrans(ref beginOutTrans);

            // Loads the function without watermarks because Delete(MbFuncInfo) only needs FuncId,
            // FormList and LinkId. A missing id gives null, and the delete returns false with
            // GetOne's error.
            MbFuncInfo details = GetOne(funcId);

            if (!Delete(details))
            {
                return false;
            }

            return this.CommitTrans(ref beginOutTrans);
        }
        catch (Exception e)
        {
            SetErr("Error in MbFuncInfoRepository.Delete: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            this.EndTrans(beginOutTrans);
            if (MainTable.ErrNumber != 0)
            {
                SetErr(MainTable.ErrInfo);
            }
        }
    }

    /// <summary>
    /// 删除水印.
    /// </summary>
    /// <param name="rtId">RtId</param>
    /// <returns></returns>
    private bool DeleteWaterMarking(string rtId)
    {
        try
        {
            // Opens no transaction of its own; it runs inside whichever transaction the caller
            // began.
            var subTable = SubTable(T_ES_TmpWaterMarking);
            subTable.ClearValuesAndFilter();
            subTable.SetFilter(TN_ES_TmpWaterMarking.RtId, rtId);
            // Only App-use rows for this RtId are removed. Rows with another UseFor value stay
            // untouched.
            subTable.SetFilter(TN_ES_TmpWaterMarking.UseFor, CESEnum_WaterMarkingUseFor.App);
            if (!subTable.Delete(true))
            {
                this.SetErr(subTable.ErrInfo);
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            SetErr("Error in MbFuncInfoRepository.DeleteWaterMarking: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// 添加水印.
    /// </summary>
    /// <param name="data">水印实体</param>
    /// <returns></returns>
    private bool AddWaterMarking(ESWaterMarking data)
    {
        try
        {
            // Clears leftover values so that row 0 holds only this watermark before
            // SetObjInfoToTable fills it.
            var subTable = SubTable(T_ES_TmpWaterMarking);
            subTable.ClearValuesAndFilter();
            SetObjInfoToTable(data, 0);
            // The insert's result is returned as is; this method records no error when it fails.
            return subTable.Add2DB(-1, "", false, -1, false, true);
        }
        catch (Exception e)
        {
            SetErr("Error in MbFuncInfoRepository.AddWaterMarking: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// 获取功能中电话类采集项的字段Id
    /// </summary>
    /// <returns></returns>
    public HashSet<int> GetTelRtfIds(int funcId)
    {
        try
        {
            // The single parameter at position 0 fills the one ? placeholder with the function id.
            cESParams dbParams = new cESParams();
            dbParams.SetInt(0, TN_ES_v_Tmp.FuncId, funcId);

            // Walks from the function through its scenarios and their ranges to range items that
            // are tel-style or flagged Phone, and returns each distinct RtfId once.
            string sql = @"SELECT distinct(RtfId) FROM ES_MbRangeItem WHERE (InputStyle ='tel' OR Phone = 1) 
            AND RangeId IN (SELECT RangeId FROM ES_MbRange WHERE ScenarioId IN (SELECT ScenarioId FROM ES_MbScenario WHERE FuncId=?))";
            var dbRs = m_oDba.ExecQuery(sql, dbParams);
            HashSet<int> set = new HashSet<int>();
            // Loops over rowCount, advancing with MoveNext. The HashSet also drops duplicates if
            // the database returns any.
            for (int i = 0; i < dbRs.rowCount; i++)
            {
                set.Add(dbRs.get_fieldsInt(TN_ES_MbRangeItem.RtfId));
                dbRs.MoveNext();
            }
            return set;
        }
        catch (Exception ex)
        {
            this.SetErr(ex);
            // Null signals an exception, with the error set. A function without such items gives
            // an empty set.
            return null;
        }
    }

    /// <summary>
    /// 根据删除的字段删除关联的地图、条码的定位，局部相同字段读取等
    /// </summary>
    /// <param name="rtId"></param>
    /// <param name="fldIds"></param>
    public void DeleteFlds(string rtId, string fldIds)
    {
        // Empty entries are dropped, so "12,,15" gives [12, 15]. A non-numeric entry makes
        // int.Parse throw, and this method does not catch it.
        List<int> flds = fldIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(r => int.Parse(r)).ToList();
        var findFunc = GetFuncInfoByLinkId(rtId);
        if (findFunc == null)
        {
            // An unknown rtId ends the method silently; nothing is cleaned.
            return;
        }
        var cl = new CLMbEdit.cl();
        cl.Connect(st);

        // The list repository joins this repository's connection, so its saves run in the caller's
        // transaction.
        MbInventoryListRepository repList = new MbInventoryListRepository(st, false);
        repList.JoinTrans(this.m_oDba);
        bool isListUpd = false;
        if (findFunc.FormList > 0)
        {
            // A form list (ES_MbList, MbListRepository.SaveFormList) has no card fields: only its references are rewritten.
            MbInventoryList list = repList.GetOne(findFunc.FormList) ?? new MbInventoryList { ListId = findFunc.FormList };
            // Each of the title, location and icon field references is reset to 0 when its field
            // is among the deleted ones, and isListUpd is set.
            if (flds.Contains(list.TitleFldId))
            {
                isListUpd = true;
                list.TitleFldId = 0;
            }
            if (flds.Contains(list.LocFldId))
            {
                isListUpd = true;
                list.LocFldId = 0;
            }
            if (flds.Contains(list.IconFldId))
            {
                isListUpd = true;
                list.IconFldId = 0;
            }
            //采集项扩展数组删除相关采集项
            foreach (var item in list.ItemAdvs.ToArray())
            {
                if (flds.Contains(item.FldId))
                {
                    isListUpd = true;
                    list.ItemAdvs.Remove(item);
                }
            }
            // The list is saved only when at least one reference was cleared.
            if (isListUpd)
            {
                repList.Save(list);
            }
            cl.cbk(Enum_DataRef_RefType.eRefInMbList, list.ListId.ToString());
        }
        // For each scenario of the function, range items on deleted fields are removed one by one.
        if (findFunc.FuncId > 0)
        {
            var repScenario = new MbScenarioRepository(st);
            repScenario.JoinTrans(this.m_oDba);
            var repRange = new MbRangeRepository(st);
            repRange.JoinTrans(this.m_oDba);
            var repRangeItem = new MbRangeItemRepository(st);
            repRangeItem.JoinTrans(this.m_oDba);
            List<MbScenario> scenarios = repScenario.GetAll(findFunc.FuncId);
            foreach (var scenario in scenarios)
            {
                cl.cbk(Enum_DataRef_RefType.eRefInMbScenario, scenario.ScenarioId.ToString());
                foreach (var range in scenario.RangeList)
                {
                    // isListUpd is reset per range, so Update runs only for ranges whose
                    // ListTitleFldId was cleared. Item deletions alone do not trigger a range
                    // update.
                    isListUpd = false;
                    foreach (MbRangeItem item in range.Items.Where(r => flds.Contains(r.RtfId)))
                    {
                        repRangeItem.Delete(item);
                    }
                    if (flds.Contains(range.ListTitleFldId))
                    {
                        isListUpd = true;
                        range.ListTitleFldId = 0;
                    }
                    if (isListUpd)
                    {
                        repRange.Update(range);
                    }
                }
            }
        }
    }

    /// <summary>
    /// 获取所用功能的分类信息
    /// </summary>
    /// <param name="onlyEnable">是否只获取有效的功能</param>
    /// <returns></returns>
    public List<MbFuncClass> GetFuncClass(bool onlyEnable = true)
    {
        try
        {
            // Builds one class entry per function, looked up through either of two paths. In the
            // first, LinkId matches an ES_StdQry StdId converted to nvarchar. In the second,
            // LinkId matches an ES_Tmp RtId. Each path joins ES_BO for ClassId.
            var rslt = new List<MbFuncClass>();
            var sql = @"select func.FuncId, func.FuncName, func.LinkType, func.LinkId, bo.ClassId from ES_MbFunc func inner join ES_StdQry qry on convert(nvarchar, qry.StdId) = func.LinkId inner join ES_BO bo on  qry.objId = bo.objId {0}
            union all (select func.FuncId, func.FuncName, func.LinkType, func.LinkId, bo.ClassId from ES_MbFunc func inner join ES_Tmp tmp on tmp.RtId= func.LinkId inner join ES_BO bo on  tmp.objId = bo.objId {0})";
            // The where text fills both {0} placeholders through string.Format. With onlyEnable
            // true, both branches get "where func.Enable = 1"; with false, both get nothing.
            string where = onlyEnable ? "where func.Enable = 1" : "";
            // Because UNION ALL keeps duplicates, a function matched by both branches appears
            // twice in the result.
            sql = string.Format(sql, where);
            // The record set is read forward until eof, then closed and disposed inside the using
            // block.
            using (var rs = dba.ExecQuery(sql))
            {
                while (!rs.eof)
                {
                    rslt.Add(new MbFuncClass()
                    {
                        FuncId = rs.get_fieldsInt("FuncId"),
                        FuncName = rs.get_fieldsText("FuncName"),
                        LinkType = rs.get_fieldsInt("LinkType"),
                        LinkId = rs.get_fieldsText("LinkId"),
                        ClassId = rs.get_fieldsInt("ClassId"),
                    });
                    rs.MoveNext();
                }
                rs.Close();
                rs.Dispose();
            }
            return rslt;
        }
        catch (Exception ex)
        {
            this.SetErr("Error in MbFuncInfoRepository.GetFuncClass: " + ex.Message, CESEnum_ErrType.Customed);
            // Null means the query failed, with the error set; an empty list means no function
            // matched.
            return null;
        }
    }

    #endregion

}
