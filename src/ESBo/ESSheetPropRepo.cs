/*
 * Keeps a report template's per-sheet print settings and watermarks in the ES_SheetProp and
 * ES_TmpWaterMarking tables, and marks fields in ES_Rtfs for overprint or no-print. Callers first
 * call Init with a template id and an optional sheet; Load then fills propMap and waterMarkings,
 * and Prop turns them into an RTSheetProp XML document. Save takes the same kind of XML back. In
 * one transaction it replaces every stored property and UseFor 0 watermark row of that template,
 * and it moves field lists into ES_Rtfs. Watermark text is stored with <T*.F*> tokens and shown
 * with <table.field> names, and two mirror routines convert between them.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Drawing;

using ObraVan;

namespace ESBo
{
    /// <summary>
    /// 表单报表的属性存储,保存打印设置用到
    /// </summary>
    public class ESSheetPropRepo : BOSet
    { 
        #region Private variables
        /// <summary>
        /// Sheet filter set by Init. Load adds a SheetId condition only when this is above zero, so
        /// 0 loads every sheet of the template. Save never reads it.
        /// </summary>
        private int shInit;
        #endregion

        #region 成员属性 Property

        /// <summary>
        /// 属性数据集字典
        /// 键为ESSheetProp.Sh 和 ESSheetProp.PropName 的连结
        /// </summary>
        public Dictionary<string, ESSheetProp> Map()
        {
            // Hands out the live dictionary, not a copy, so a caller's changes show up in Prop's
            // output. Load clears and refills this same object. Keys look like "2/Margin" for
            // sheet 2.
            return propMap;
        }

        /// <summary>
        /// 属性集的XML文档
        /// </summary>
        public string Prop()
        {
            // Rebuilt on every call from the current propMap and waterMarkings, so it reflects the
            // last Load plus any changes made through Map since then.
            return GetPropXml();
        }
        #endregion

        #region Private Propertiies

        /// <summary>
        /// ESSheetProp.PropName常量值
        /// 注:此处的值会保存到数据库,不能更改!
        /// </summary>
        private string[] propNames = { "PageHeader"//propNames[00]
                                ,"PageFooter"//propNames[01]
                                ,"Margin"
                                ,"Orientation"
                                ,"Zoom"
                                ,"WebPageHeader"
                                ,"WebPageFooter"
                                ,"IgnoreColor"
                                ,"IgnoreLine"
                                ,"PrintArea"//propNames[09]
                                ,"MarginL"
                                ,"MarginT"
                                ,"MarginR"
                                ,"MarginB"
                                ,"PaperSize"
                                ,"PaperWidth"
                                ,"PaperHeight"
                                ,"PaperSizeUnit"
                                ,"Overprint"//propNames[18]
                                ,"PrintFlds"
                                ,"NotPrint_rngType"//propNames[20]
                                ,"FldsNotPrint"
                                ,"ComputerName"
                                ,"PaperName"
                                ,"FooterFixed"
                                ,"RptFooterFixed"
                                ,"RefreshHeight"
                                ,"FitToPagesWide"
                                ,"FitToPagesTall"
                               };

        /// <summary>
        /// 调用repo方法前,子过程需要给repo.Init设置初值
        /// 用于查询特定的ESRtfs区域属性
        /// </summary>
        private string rtIdInit = "";

        /// <summary>
        /// ESSheetPropRepo 所有属性集合
        /// 键为ESSheetProp.Sh 和 ESSheetProp.PropName 的连结
        /// </summary>
        private Dictionary<string, ESSheetProp> propMap = new Dictionary<string, ESSheetProp>();

        /// <summary>
        ///  水印
        /// </summary>
        private Dictionary<string, ESWaterMarking> waterMarkings = new Dictionary<string, ESWaterMarking>();
        #endregion

        #region Constructors

        /// <summary>
        /// ESSheetPropRepo 构造函数
        /// </summary>
        public ESSheetPropRepo()
        {
            // Defines the table and field layout before any query. Every other method assumes the
            // main table and both sub tables already exist.
            Init_();
        }
        #endregion

        #region override functions in BOSet


        /// <summary>
        ///  连结数据库，并设置访问权限
        /// </summary>
        /// <param name="otherDB">连结其它数据库, 为空时连结本地数据库</param>
        /// <param name="localDbKey"></param>
        public void Connect(CESTypeConnState st, string otherDB = "",string localDbKey="")
        {
            // Forwards to BOSet.Connect unchanged. The defaults give an empty other-database name
            // and an empty local key.
            base.Connect(st, otherDB, localDbKey);
        }

        /// <summary>
        /// 初始化所有Table结构
        /// </summary>
        protected override void Init_()
        {
            /*ES_SheetProps 对应的XML格式
                <RT RtId=""> 
                    <Sheet sh="">
                        <Prop PropType="" PropName="" PropValue1="" PropValue2="" DisplayValue="" />
                    </Sheet>
                </RT>
             */
            #region ES_SheetProp
            SetMainTable("ES_SheetProp", "", "", "", "", "");
            // RtId, PropType, PropName and SheetId are the four fields added with the trailing
            // true flag. They are the same four that WriteProp writes with a second value taken
            // from the cq* copies.
            AddFldInMain("RtId", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
            AddFldInMain("PropType", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInMain("PropName", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
            AddFldInMain("SheetId", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            // Each value column holds at most 128 characters. For Overprint and NotPrint_rngType
            // rows, Save blanks PropValue2 and DisplayValue, so those field lists are never stored
            // here.
            AddFldInMain("PropValue1", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 128);
            AddFldInMain("PropValue2", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 128);
            AddFldInMain("DisplayValue", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 128);
            AddFldInMain("UpdTime", ObraVan.ESDataTypes.DATE, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            #endregion

            #region ES_Rtfs

            // In this class ES_Rtfs is touched only for its print flags and for the DtName,
            // FldName and RtfId columns that GetPrintFields lists. It is registered with
            // Enum_SaveAction.none and a one-to-many relation.
            AddSubTable("ES_Rtfs", "ES_v_Rtfs", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many,"","RtfNo");
            // RtfId is written alongside RtId and SheetId as the field list of the second
            // Update2DB call in both Update*Fields methods. Its values come from the
            // comma-separated ids in PropValue2.
            AddFldInSub("ES_Rtfs", "RtfId", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_Rtfs", "RtId", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
            AddFldInSub("ES_Rtfs", "SheetId", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "StdId", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "OccurNo", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "FldId", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "RttId", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "RtfNo", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "DataRng", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
            AddFldInSub("ES_Rtfs", "Rf", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "Rt", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "Cf", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "Ct", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "IsIndex", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "FullName", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
            AddFldInSub("ES_Rtfs", "NotNull", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "IfHidden", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "NoClear", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "Locked", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "FldAlias", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100);
            AddFldInSub("ES_Rtfs", "FldPrompt", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
            AddFldInSub("ES_Rtfs", "FillPrompt", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
            AddFldInSub("ES_Rtfs", "HeadMark", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "OrdNo", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "OrdType", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "GrpNo", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "GrpOrdType", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "LinkType", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "LinkRtFld", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "TreeFilter", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
            AddFldInSub("ES_Rtfs", "TreeFilterSpec", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
            AddFldInSub("ES_Rtfs", "ListGrpSpec", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
            AddFldInSub("ES_Rtfs", "TreeSeparateFill", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "StdLstIsMultiSel", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "ListFill", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
            // Overprint and NotPrint hold the 0/1 flags that the two Update*Fields methods write
            // and that GetPrintFields filters on with the value 1.
            AddFldInSub("ES_Rtfs", "Overprint", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "NotPrint", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "IsFindFld", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "LogUpd", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "IsMerge", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "InExprWfLink", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "InExprTmpLock", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "InExprTmpNotice", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "ListFillSpec", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
            AddFldInSub("ES_Rtfs", "LinkRt", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
            AddFldInSub("ES_Rtfs", "LinkFld", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "StdValRefresh", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "FldSpecial", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "StdType", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "InputFingerPrint", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "RtnTypeOnFpMatched", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "RtnOnFpMatched", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
            AddFldInSub("ES_Rtfs", "RtnOnFpMatchFail", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256);
            AddFldInSub("ES_Rtfs", "ScopeOfFpMatch", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "RtfIdForFpMatch", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "FldMeanForFpMatch", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "LinkOpSpec", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "FpTmpSource", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "FpTmpDtId", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "FpTmpFldId", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "ShowFldId", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "MergeDependFld", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_Rtfs", "DataFormat", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
            AddFldInSub("ES_Rtfs", "DFApplyToStdList", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            // DtName and FldName are added with extra arguments and no display name.
            // GetPrintFields reads FldName to build the DisplayValue list shown for overprint and
            // no-print properties.
            AddFldInSub("ES_Rtfs", "DtName", ObraVan.ESDataTypes.CHAR, "", "", 200, false,CESEnum_SysId.none,true);
            AddFldInSub("ES_Rtfs", "FldName", ObraVan.ESDataTypes.CHAR, "", "", 100, false, CESEnum_SysId.none, true);
            AddFldInSub("ES_Rtfs", "UpdTime", ObraVan.ESDataTypes.DATE, "", "", 0, false, CESEnum_SysId.none, false);
            #endregion

            #region  ES_TmpWaterMarking
            // Watermark rows. RtId, SheetId and UseFor carry the trailing true flag, and
            // WriteWaterMarking gives exactly those three a second value.
            AddSubTable("ES_TmpWaterMarking", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many,"","");
            AddFldInSub("ES_TmpWaterMarking", "RtId", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true);
            AddFldInSub("ES_TmpWaterMarking", "SheetId", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingStyle", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingContent", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingFontName", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingFontSize", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            // Stored as the integer from Color.ToArgb. ReadWaterMarking turns 0 back into
            // Color.Black.
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingFontColor", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingAngle", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            // The image is built as text from the image and its format by ESWaterMarking.cqy and
            // stored as a BLOB. When that text is empty the column is set to null instead.
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingImage", ObraVan.ESDataTypes.BLOB, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", false);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingImageFormat", ObraVan.ESDataTypes.CHAR, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingOpacity", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_TmpWaterMarking", "WaterMarkingPosition", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_TmpWaterMarking", "UseFor", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_TmpWaterMarking", "UpdTime", ObraVan.ESDataTypes.DATE, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_TmpWaterMarking", "ImgWidth", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_TmpWaterMarking", "ImgHeight", ObraVan.ESDataTypes.NUMBER, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            #endregion 
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// 将ESSheetProp类的数据写入MainTable
        /// 可以在写之前,调用Add或Update
        /// </summary>
        /// <param name="prop">ESSheetProp类型</param>
        /// <param name="row">MainTable的第几行</param>
        private void WriteProp(ESSheetProp prop, int row = 0)
        {
            // Key columns get both the current value and the matching cq* value that ReadProp
            // copied when the row was loaded; value columns get only the current value. In Save
            // the prop is freshly created, so its cq* members keep whatever ESSheetProp starts
            // with.
            MainTable.SetFldValue("RtId", prop.RtId, prop.cqs, row);
            MainTable.SetFldValue("SheetId", prop.Sh, prop.cqv, row);
            MainTable.SetFldValue("PropType", prop.PropType, prop.cqt, row);
            MainTable.SetFldValue("PropName", prop.PropName, prop.cqu, row);
            // row selects the target row, so Save can fill row i for the i-th Prop node and add
            // them all in one Add2DB call.
            MainTable.SetFldValue("PropValue1", prop.PropValue1, row);
            MainTable.SetFldValue("PropValue2", prop.PropValue2, row);
            MainTable.SetFldValue("DisplayValue", prop.DisplayValue, row);
        }

        /// <summary>
        /// 读取ES_TmpWaterMarking表中的数据
        /// </summary>
        /// <param name="row">ES_TmpWaterMarking表中的记录位置，从0开始</param>
        /// <returns></returns>
        private ESWaterMarking ReadWaterMarking(int row = 0)
        {
            // Builds a watermark from one row of the ES_TmpWaterMarking sub table that has already
            // been fetched. GetWaterMarking passes row 0, and Load passes each row in turn.
            ESWaterMarking model = new ESWaterMarking();
            // Every field comes from the same row. A stored font color of 0 becomes Color.Black;
            // any other value goes through Color.FromArgb, so -16777216 from Color.Black.ToArgb()
            // also yields opaque black.
            BOTable table = SubTable("ES_TmpWaterMarking");

            //ES_TmpWaterMarking.RtId(PK,FK)  
            model.RtId = table.GetFldValue<string>("RtId", row);
            // cqw and cqx keep the key values as read, and WriteWaterMarking sends them back next
            // to the current RtId and SheetId.
            model.cqw = model.RtId;

            // Marking the model as existing sends it down SaveWaterMarking's Update2DB path
            // instead of the insert path.
            model.ExistsInDB = true;
            //ES_TmpWaterMarking.SheetId(PK)
            model.SheetId = table.GetFldValue<int>("SheetId", row);
            model.cqx = model.SheetId;

            //ES_TmpWaterMarking.UseFor
            model.UseFor = (CESEnum_WaterMarkingUseFor)table.GetFldValue<int>("UseFor", row);

            //ES_TmpWaterMarking.WaterMarkingContent
            model.WaterMarking.Word = table.GetFldValue<string>("WaterMarkingContent", row);

            //ES_TmpWaterMarking.WaterMarkingFontName char
            model.WaterMarking.FontName = table.GetFldValue<string>("WaterMarkingFontName", row);

            //ES_TmpWaterMarking.WaterMarkingFontSize
            model.WaterMarking.FontSize = table.GetFldValue<int>("WaterMarkingFontSize", row);

            //ES_TmpWaterMarking.WaterMarkingAngle
            model.WaterMarking.Angle = table.GetFldValue<int>("WaterMarkingAngle", row);

            //ES_TmpWaterMarking.WaterMarkingFontColor
            model.WaterMarking.FontColor = table.GetFldValue<int>("WaterMarkingFontColor", row) == 0 ? Color.Black : Color.FromArgb(table.GetFldValue<int>("WaterMarkingFontColor", row));

            //ES_TmpWaterMarking.WaterMarkingStyle
            model.WaterMarking.Type = table.GetFldValue<int>("WaterMarkingStyle", row);

            //ES_TmpWaterMarking.WaterMarkingOpacity
            model.WaterMarking.Opacity = table.GetFldValue<int>("WaterMarkingOpacity", row);

            //ES_TmpWaterMarking.WaterMarkingImage
            string image = table.GetFldSource("WaterMarkingImage",row);
            // An empty or missing image source leaves Image at the ESWaterMarking default. Only
            // non-empty text is handed to cqz.
            if (!string.IsNullOrEmpty(image))
            {
                model.WaterMarking.Image = ESWaterMarking.cqz(image);
            }
            //ES_TmpWaterMarking.WaterMarkingImageFormat
            model.WaterMarking.ImageFormat = table.GetFldValue<string>("WaterMarkingImageFormat", row);

            //ES_TmpWaterMarking.WaterMarkingPosition
            model.WaterMarking.Position = table.GetFldValue<int>("WaterMarkingPosition", row);

            model.WaterMarking.ImgWidth = table.GetFldValue<int>("ImgWidth", row);

            model.WaterMarking.ImgHeight = table.GetFldValue<int>("ImgHeight", row);

            // Word holds the stored text with <T*.F*> tokens. WordDesc is not set here;
            // ReplaceTfWithDesc fills it later when Load runs with getMore.
            return model;
        }

        /// <summary>
        /// 将MainTable中的一行转换为ESSheetProp类型
        /// </summary>
        private ESSheetProp ReadProp(int row = 0)
        {
            // Mirror of WriteProp for one MainTable row. Each key column is also copied into its
            // cq* member, so a later write can send the loaded value next to any edited one.
            ESSheetProp prop = new ESSheetProp();
            prop.RtId = MainTable.GetFldValue<string>("RtId", row);
            prop.cqs = prop.RtId;
            prop.PropType = MainTable.GetFldValue<int>("PropType", row);
            prop.cqt = prop.PropType;
            prop.PropName = MainTable.GetFldValue<string>("PropName",row);
            prop.cqu = prop.PropName;
            prop.PropValue1 = MainTable.GetFldValue<string>("PropValue1",row);
            prop.PropValue2 = MainTable.GetFldValue<string>("PropValue2",row);
            prop.DisplayValue=MainTable.GetFldValue<string>("DisplayValue",row);
            // SheetId goes into Sh. Load builds the propMap key from it, for example
            // "3/PaperSize".
            prop.Sh = MainTable.GetFldValue<int>("SheetId",row);
            prop.cqv = prop.Sh;
            return prop;
        }

        /// <summary>
        /// 写ES_TmpWaterMarking表
        /// </summary>
        /// <param name="model">ESWaterMarking对象</param>
        /// <param name="row">relTable表对应的行</param>
        private void WriteWaterMarking(ESWaterMarking model, int row = 0)
        {
            // Writes the model into the given row of the sub table without touching the database.
            // SaveWaterMarking calls it with row 0, and Save with the index of each WaterMarking
            // node.
            BOTable table = SubTable("ES_TmpWaterMarking");

            //ES_TmpWaterMarking.RtId
            table.SetFldValue("RtId", model.RtId, model.cqw, row);

            //ES_TmpWaterMarking.SheetId
            table.SetFldValue("SheetId", model.SheetId, model.cqx, row);

            //ES_TmpWaterMarking.WaterMarkingStyle
            table.SetFldValue("WaterMarkingStyle", model.WaterMarking.Type, row);

            //ES_TmpWaterMarking.WaterMarkingContent
            table.SetFldValue("WaterMarkingContent", model.WaterMarking.Word, row);

            //ES_TmpWaterMarking.WaterMarkingFontName
            table.SetFldValue("WaterMarkingFontName", model.WaterMarking.FontName, row);

            //ES_TmpWaterMarking.WaterMarkingFontSize
            table.SetFldValue("WaterMarkingFontSize", model.WaterMarking.FontSize, row);

            //ES_TmpWaterMarking.WaterMarkingFontColor
            table.SetFldValue("WaterMarkingFontColor", model.WaterMarking.FontColor.ToArgb(), row);
           
            //ES_TmpWaterMarking.WaterMarkingAngle
            table.SetFldValue("WaterMarkingAngle", model.WaterMarking.Angle, row);

            //ES_TmpWaterMarking.WaterMarkingImage
            string image = ESWaterMarking.cqy(model.WaterMarking.Image, model.WaterMarking.ImageFormat);
            // cqy combines Image and ImageFormat into text. An empty result clears the column with
            // the isNull state, so an explicit null is written rather than an empty blob.
            if (string.IsNullOrEmpty(image))
            {
                table.SetFldValue("WaterMarkingImage", null, row, false, null, Enum_FldValueState.isNull);//清空字段值
            }
            else
            {
                // Non-empty image text goes through SetFldBlob, matching the BLOB type the column
                // was declared with in Init_.
                table.SetFldBlob("WaterMarkingImage", image, row);
            }

            //ES_TmpWaterMarking.WaterMarkingImageFormat
            table.SetFldValue("WaterMarkingImageFormat", model.WaterMarking.ImageFormat, row);

            //ES_TmpWaterMarking.WaterMarkingOpacity
            table.SetFldValue("WaterMarkingOpacity", model.WaterMarking.Opacity, row);

            //ES_TmpWaterMarking.WaterMarkingPosition
            table.SetFldValue("WaterMarkingPosition", model.WaterMarking.Position, row);

            //ES_TmpWaterMarking.UseFor
            table.SetFldValue("UseFor", (int)model.UseFor, (int)model.UseFor, row);

            table.SetFldValue("ImgWidth", model.WaterMarking.ImgWidth, row);

            table.SetFldValue("ImgHeight", model.WaterMarking.ImgHeight, row);

        }
        #endregion

        /// <summary>
        /// 设置为查询特定RT的条件
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="sh">为零时,查询某RT全部的Sheets</param>
        public void Init(string rtId, int sh = 0)
        {
            // Only stores the filter; nothing is queried until Load or Save runs. rtIdInit must be
            // non-empty before Load. Save deletes and rewrites every row of this RtId whatever sh
            // is.
            rtIdInit = rtId;
            shInit = sh;
        }

        /// <summary>
        /// 根据指定的sh值，更新ESRtfs表，并将字段标记为套打
        /// </summary>
        /// <param name="rtId">描述表</param>
        /// <param name="sh">呈报层</param>
        /// <param name="rtfIds">以逗号分隔的区域Id</param>
        private void UpdateOverprintFields(string rtId, int sh, string rtfIds)
        {
            // Both steps run in one transaction. The flag is passed by ref to BeginTrans and later
            // to EndTrans, so whatever BeginTrans records decides what EndTrans closes. When Save
            // calls this, its own transaction is already open and this call keeps a separate local
            // flag.
            bool inTrans = false;
            try
            {
                BeginTrans(ref inTrans);

                // The ES_Rtfs sub table object is shared, so its filter and values are cleared
                // before each step to drop leftovers from earlier calls.
                BOTable table = SubTable("ES_Rtfs");
                //所有字段套打为假
                table.ClearFilter();
                table.ClearValues();
                // Row 0 holds SheetId and RtId plus Overprint 0, with 1 as its paired value. This
                // is the reset step, and it must run before the marking pass below or it would
                // undo those marks.
                table.SetFldValue("SheetId", sh, sh, 0);
                table.SetFldValue("RtId", rtId, rtId);
                table.SetFldValue("Overprint", 0, 1, 0);
                table.Update2DB(-1, "SheetId,RtId,Overprint", "Overprint");

                // An empty or null rtfIds stops after the reset, so an Overprint property with no
                // ids leaves every field of the sheet unmarked.
                if (!string.IsNullOrEmpty(rtfIds))
                {
                    table.ClearFilter();
                    table.ClearValues();
                    // Ids such as "12,15,20" become rows 0 to 2. Each row has the same RtId and
                    // SheetId and its own RtfId, and one Update2DB call writes them all.
                    int[] ids = Pubfunc.ToIntArray(rtfIds, ',');
                    for (int i = 0; i < ids.Length; i++)
                    {
                        table.SetFldValue("RtId", rtId, rtId, i);
                        table.SetFldValue("SheetId", sh, sh, i);
                        table.SetFldValue("RtfId", ids[i], ids[i], i);
                        table.SetFldValue("Overprint", 1, 0,i);
                    }
                    table.Update2DB(-1, "RtId,SheetId,RtfId", "Overprint");
                }

                // The commit happens only after both steps succeed. Any exception skips it and
                // reaches finally with the flag as BeginTrans left it.
                CommitTrans(ref inTrans);
            }
            catch (Exception ex)
            {
                // The error is recorded and thrown on, so Save fails and rolls back its work.
                SetErr(ex);
                throw;
            }
            finally
            {
                EndTrans(inTrans);
            }
        }

        /// <summary>
        /// 根据指定的sh值，更新ESRtfs表，并将字段标记为不打印
        /// </summary>
        /// <param name="rtId">描述表</param>
        /// <param name="sh">呈报层</param>
        /// <param name="rtfIds">以逗号分隔的区域Id</param>
        private void UpdateNotPrintFields(string rtId, int sh, string rtfIds)
        {
            // Same two steps as UpdateOverprintFields, but for the NotPrint column. Save uses it
            // for a NotPrint_rngType property whose PropValue1 is "0".
            bool inTrans = false;
            try
            {
                BeginTrans(ref inTrans);

                BOTable table = SubTable("ES_Rtfs");

                //所有字段不打印为假
                table.ClearValues();
                table.ClearFilter();
                table.SetFldValue("RtId", rtId, rtId);
                table.SetFldValue("SheetId", sh, sh, 0);
                table.SetFldValue("NotPrint", 0, 1, 0);
                // Reset step over RtId, SheetId and NotPrint for the whole sheet. It must come
                // before the marking pass.
                table.Update2DB(-1, "RtId,SheetId,NotPrint", "NotPrint");

                if (!string.IsNullOrEmpty(rtfIds))
                {
                    // The ids are parsed before the table is cleared. A list such as "4,8" yields
                    // rows 0 and 1.
                    int[] ids = Pubfunc.ToIntArray(rtfIds, ',');
                    table.ClearValues();
                    table.ClearFilter();
                    for (int i = 0; i < ids.Length; i++)
                    {
                        table.SetFldValue("RtId", rtId, rtId,i);
                        table.SetFldValue("SheetId", sh, sh, i);
                        table.SetFldValue("RtfId", ids[i],ids[i],i);
                        // NotPrint is set with the shorter overload, value 1 and the row index,
                        // whereas Overprint also passes 0 as a paired value.
                        table.SetFldValue("NotPrint", 1,i);
                    }
                    table.Update2DB(-1, "RtId,SheetId,RtfId", "NotPrint");
                }

                CommitTrans(ref inTrans);
            }
            catch (Exception ex)
            {
                // After SetErr the exception goes on to the caller. Save's catch then returns
                // false, and its finally ends the transaction without the commit.
                SetErr(ex);
                throw;
            }
            finally
            {
                EndTrans(inTrans);
            }
        }

        /// <summary>
        /// 保存属性数据
        /// </summary>
        /// <param name="aXML">属性文档,XML格式(ss.xml的文档格式)</param>
        /// <param name="withField">是否按照PrintFlds和FldsNotPrint处理指定字段的属性</param>
        /// <returns>成功为真;失败为假</returns>
        public bool Save(string aXML, bool withField = true)
        {
            // Steps in order: parse the XML and open the transaction; delete all ES_SheetProp rows
            // and the UseFor 0 watermark rows of rtIdInit; write each Prop node as a row and add
            // them; read the template's tables, then write each WaterMarking node and add them;
            // commit. Any exception, such as int.Parse failing on an empty PropType, is recorded
            // and returns false.
            bool inTrans = false;
            try
            {
                // Clears filters and values left on the shared tables by earlier calls before
                // anything is parsed.
                ClearValuesAndFilter();
                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs or entities named in the XML are not fetched
                // during loading.
                doc.XmlResolver = null;
                // Malformed XML throws here, before BeginTrans, so finally only sees a false flag.
                doc.LoadXml(aXML);

                XmlElement root = doc.DocumentElement; 
                BeginTrans(ref inTrans);

                //更改主数据
                MainTable.SetFilter("RtId", rtIdInit, "=");
                // The filter has only RtId, so a Save for one sheet still removes the rows of
                // every sheet of the template. The XML must carry all sheets to keep them.
                if (!MainTable.Delete(true, 0, -1))
                {
                    ThrowError(MainTable.ErrInfo);
                }

                BOTable wmTable = SubTable("ES_TmpWaterMarking");
                // The watermark table is joined to m_oDba's transaction before its delete, next to
                // the MainTable work in the same Save.
                wmTable.JoinTrans(m_oDba);
                wmTable.SetFilter("RtId", rtIdInit, "=");
                // Only rows with UseFor 0 are removed here; these are the same rows Load reads
                // back.
                wmTable.SetFilter("UseFor", 0, "=");
                if (!wmTable.Delete(true, 0, -1))
                {
                    ThrowError(wmTable.ErrInfo);
                }


                // A second clear drops the delete filters, so the new rows start from empty
                // tables.
                ClearValuesAndFilter();
                // The paths are relative to the root element. A document such as
                // <RTSheetProp><RT><Sheet sh="1"><Prop .../></Sheet></RT></RTSheetProp>, the shape
                // Prop returns, works whatever the root is named.
                XmlNodeList nodes = root.SelectNodes("RT/Sheet/Prop");
                for (int i = 0; i < nodes.Count; i++)
                {
                    ESSheetProp prop = new ESSheetProp();
                    XmlNode node = nodes[i];//Prop节点
                    XmlElement elem = (XmlElement)node;

                    prop.PropType = int.Parse(elem.GetAttribute("PropType"));
                    prop.PropName = elem.GetAttribute("PropName");
                    prop.PropValue1 = elem.GetAttribute("PropValue1");
                    prop.PropValue2 = elem.GetAttribute("PropValue2");
                    prop.DisplayValue = elem.GetAttribute("DisplayValue");
                    // The RtId attribute in the XML is not read; every row goes under the id given
                    // to Init.
                    prop.RtId = rtIdInit;
                    // sh comes from the parent Sheet element. If that attribute is absent,
                    // GetNamedItem returns null, reading InnerText throws, and Save returns false.
                    prop.Sh = int.Parse(node.ParentNode.Attributes.GetNamedItem("sh").InnerText);
                    // propNames[18] is "Overprint". When PropValue1 is "1", the ids in PropValue2
                    // are marked in ES_Rtfs. Any other value leaves ES_Rtfs unchanged, so earlier
                    // marks stay.
                    if (prop.PropName == propNames[18])
                    {
                        if (prop.PropValue1 == "1")
                        {
                            if (withField)//只有按字段处理打印,才会处理每个字段的设置,否则不处理
                            {
                                UpdateOverprintFields(prop.RtId, prop.Sh, prop.PropValue2);
                            }
                        }
                        // Cleared for every Overprint row whatever PropValue1 is, because the
                        // field list lives in ES_Rtfs. Load refills both values from there when
                        // PropValue1 is "1".
                        prop.PropValue2 = "";
                        prop.DisplayValue = "";
                    }
                    else if (prop.PropName == propNames[20])
                    {
                        // propNames[20] is "NotPrint_rngType". Only the value "0" sends the ids to
                        // UpdateNotPrintFields, matching the same test in Load.
                        if (prop.PropValue1 == 0.ToString())
                        {
                            if (withField)//只有按字段处理打印,才会处理每个字段的设置,否则不处理
                            {
                                UpdateNotPrintFields(prop.RtId, prop.Sh, prop.PropValue2);
                            }
                        }
                        // As with Overprint, the ids and field names are never stored in
                        // ES_SheetProp.
                        prop.PropValue2 = "";
                        prop.DisplayValue = "";
                    }

                    // Prop node i fills MainTable row i.
                    WriteProp(prop, i);
                }
                // One Add2DB call sends every row written in the loop.
                if (!MainTable.Add2DB(-1, "", false, -1, false, true))
                {
                    ThrowError(MainTable.ErrInfo);
                }

                //保存水印信息
                ESRtTableRepo rtTableRepo=new ESRtTableRepo();
                // Connects the table repository through m_oDba, this repository's own connection
                // object.
                rtTableRepo.Connect(m_oDba);
                // The template's tables supply the names and ids used to turn <table.field> text
                // into <T*.F*>. A null result means the lookup failed, and Save stops with the
                // repository's error.
                ESRtTables rtTables = rtTableRepo.GetRtTablesOnRt(rtIdInit, true);
                if (rtTables == null)
                {
                    ThrowError(rtTableRepo.ErrInfo);
                }
                // WaterMarking nodes sit beside Prop nodes under each Sheet element.
                nodes = root.SelectNodes("RT/Sheet/WaterMarking");
                for (int i = 0; i < nodes.Count; i++)
                {
                    ESWaterMarking waterMarking = new ESWaterMarking();
                    waterMarking.FromXml((XmlElement)nodes[i], false);
                    waterMarking.RtId = rtIdInit;
                    // The watermark's sheet comes from the parent Sheet's sh attribute, as for
                    // properties, and its RtId comes from Init.
                    waterMarking.SheetId = int.Parse(nodes[i].ParentNode.Attributes.GetNamedItem("sh").InnerText);
                    // Every watermark saved here is tagged customPrint.
                    waterMarking.UseFor = CESEnum_WaterMarkingUseFor.customPrint;
                    // Runs before WriteWaterMarking, so the stored Word holds ids rather than
                    // names.
                    ReplaceDescWithTf(ref waterMarking,rtTables);
                    // Watermark node i fills row i of the watermark table.
                    WriteWaterMarking(waterMarking, i);
                }

                if (!wmTable.Add2DB(-1, "", false, -1, false, true))
                {
                    ThrowError(wmTable.ErrInfo);
                }

                // Returns CommitTrans's result. finally then calls EndTrans with the flag as
                // CommitTrans left it.
                return CommitTrans(ref inTrans);
            }
            catch (Exception exc)
            {
                SetErr(exc);
                return false;
            }
            finally
            {
                EndTrans(inTrans);
            }
        }

        /// <summary>
        /// 将水印文字中的 区域名.字段名 替换成 T*.F* 格式
        /// </summary>
        /// <param name="model"></param>
        /// <param name="tables"></param>
        private void ReplaceDescWithTf(ref ESWaterMarking model, ESRtTables tables)
        {
            // Works only when WordDesc has text; otherwise Word keeps the value read from the XML.
            try
            {
                if (string.IsNullOrEmpty(model.WaterMarking.WordDesc))
                {
                    return ;
                }

                // Word is rebuilt from WordDesc each time rather than edited in place, so repeated
                // calls give the same result.
                model.WaterMarking.Word = model.WaterMarking.WordDesc;
                string desc, tf;//■desc:区域名.字段名■  tf:T*.F*■
                foreach (ESRtTable rameRtTable in tables)
                {
                    // Only simple-style tables are scanned. Field names from tables of other
                    // styles stay as written.
                    if (rameRtTable.Style == CESEnum_TabStyle.simple)
                    {
                        foreach (ESRtField rf in rameRtTable.Fields)
                        {
                            // Alias wins over Name at both levels. Example: a table with alias
                            // Order and id 3, and a field with no alias, name Qty and id 7, give
                            // <Order.Qty>, which is replaced by <T3.F7>.
                            desc = (string.IsNullOrEmpty(rameRtTable.Alias) ? rameRtTable.Name : rameRtTable.Alias)
                                                + "."
                                                + (string.IsNullOrEmpty(rf.Alias) ? rf.Name : rf.Alias);
                            tf = "T" + rameRtTable.Id + ".F" + rf.Id;

                            // The angle brackets make each match a whole token, so <Order.Qty>
                            // does not hit inside <Order.QtyMax>.
                            desc = "<" + desc + ">";
                            tf = "<" + tf + ">";

                            // Replacements run table by table and field by field on the text as
                            // changed so far.
                            model.WaterMarking.Word = model.WaterMarking.Word.Replace(desc, tf);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 保存水印
        /// </summary>
        /// <param name="x">水印和关联Rt的对象</param>
        /// <returns></returns>
        public bool SaveWaterMarking(ESWaterMarking x)
        {
            // Clears leftovers on the shared tables. The model is then written to row 0 before the
            // transaction starts.
            ClearValuesAndFilter();

            bool inTrans = false;
            try
            {
                // ExistsInDB is read before anything changes. ReadWaterMarking sets it true, so
                // models from GetWaterMarking are updated and other models are inserted.
                bool isNew = !x.ExistsInDB;

                BOTable table = SubTable("ES_TmpWaterMarking");

                //写表字段
                WriteWaterMarking(x);
                
                //开启事务
                BeginTrans(ref inTrans);

                //判断当前水印是否已经保存过
                if (isNew)
                {
                    // A failed insert records the error and returns false from inside the try.
                    // finally still ends the transaction, with no commit.
                    if (!table.Add2DB(-1, "", true, -1, false,true))
                    {
                        SetErr(table.ErrInfo);
                        return false;
                    }
                    // This model method runs only after a successful insert and before the commit.
                    x.__n517a53d11601961337305597();
                }
                else
                {
                    // Updates row 0 using the key values that WriteWaterMarking set.
                    if (!table.Update2DB(-1, "", ""))
                    {
                        SetErr(table.ErrInfo);
                        return false;
                    }
                }

                return CommitTrans(ref inTrans);
            }
            catch (Exception e)
            {
                // Exceptions are reported with the method name in front and return false instead
                // of propagating.
                SetErr("ESSheetPropRepo.SaveWaterMarking:" + e.Message,CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(inTrans);
            }
        }

        /// <summary>
        /// 根据指定的rtId和SheetId删除水印
        /// </summary>
        /// <param name="rtId">当前水印关联的描述表对应的RtId</param>
        /// <param name="SheetId">当前水印关联的描述表对应的SheetId</param>
        /// <returns></returns>
        public bool DeleteWaterMarking(string rtId, int SheetId)
        {
            // Removes every watermark row with this RtId and SheetId whatever its UseFor value,
            // whereas Save removes only UseFor 0 rows.
            bool inTrans = false;

            // This runs before the try, so an exception here leaves no transaction to end.
            ClearValuesAndFilter();

            // If Delete fails or throws, the finally block's EndTrans ends the open transaction.
            try
            {
                BeginTrans(ref inTrans);

                BOTable table = SubTable("ES_TmpWaterMarking");
                table.SetFilter("RtId", rtId, "=");
                table.SetFilter("SheetId", SheetId, "=");
                if (!table.Delete(true, 0, -1))
                {
                    SetErr(table.ErrInfo);
                    return false;
                }

                return CommitTrans(ref inTrans);
            }
            finally
            {
                EndTrans(inTrans);
            }
        }

        /// <summary>
        /// 读取水印
        /// </summary>
        /// <param name="rtId">当前水印关联的描述表对应的RtId</param>
        /// <param name="SheetId">当前水印关联的描述表对应的SheetId</param>
        /// <returns></returns>
        public ESWaterMarking GetWaterMarking(string rtId, int SheetId)
        {
            // Returns null in two cases: the query failed, or no row matched. Only the first case
            // sets an error.
            ClearValuesAndFilter();

            BOTable table = SubTable("ES_TmpWaterMarking");
            table.SetFilter("RtId", rtId, "=");
            table.SetFilter("SheetId", SheetId, "=");
            // GetOne fetches one record. Only row 0 is read, even if several rows share this RtId
            // and SheetId with different UseFor values.
            if (!table.GetOne("", false))
            {
                SetErr(table.ErrInfo);
                return null;
            }

            if (table.RecordNum == 0)
            {
                return null;
            }

            return ReadWaterMarking(0);
        }

        /// <summary>
        /// 查询指定描述表中套打或不打印的区域Id和字段名
        /// </summary>
        private void GetPrintFields(string rtId, int sh, ref string rtfIds, ref string fldNames, bool overprint)
        {
            // Lists the ES_Rtfs rows of one template sheet whose Overprint flag (overprint true)
            // or NotPrint flag (false) is 1. It returns their RtfId values and field names as two
            // comma-separated strings through the ref parameters.
            try
            {
                if (string.IsNullOrEmpty(rtId))
                {
                    ThrowError("Initialization pending");//请先初始化RtId
                }
                // The sheet must be above zero, so a property row with SheetId 0 makes the whole
                // Load fail.
                if (sh <= 0)
                {
                    ThrowError("Initialization pending");//请先初始化Sh
                }
                BOTable table = SubTable("ES_Rtfs");
                // Only the filter is cleared before the new conditions are set. The three columns
                // requested are DtName, FldName and RtfId.
                table.ClearFilter();
                table.SetFilter("RtId", rtId, "=");
                table.SetFilter("SheetId", sh, "=");
                if (overprint)
                {
                    table.SetFilter("Overprint", 1,"=");
                }
                else
                {
                    table.SetFilter("NotPrint", 1, "=");
                }
                if (!table.GetList(false, "DtName,FldName,RtfId", "", false, 0, false))
                {
                    ThrowError(table.ErrInfo);
                }
                // Both outputs are reset only after the query succeeds, so a failed query leaves
                // the caller's strings as they were.
                rtfIds = "";
                fldNames = "";
                for (int i = 0; i < table.RecordNum; i++)
                {
                    // Rows with RtfId 5 and 9 and field names A and B give "5,9" and "A,B" in the
                    // same order, so position n in one list matches position n in the other.
                    Pubfunc.f_appItemToList(table.GetFldValue<int>("RtfId", i).ToString(), ref rtfIds, ",", false);
                    Pubfunc.f_appItemToList(table.GetFldValue<string>("FldName",i).ToString(), ref fldNames, ",", false);
                }
            }
            catch (Exception exc)
            {
                // On failure the error is thrown on, so Load fails instead of using stale ids.
                SetErr(exc);
                throw;
            }
        }

        /// <summary>
        /// 读取Reptmplt属性集
        /// </summary>
        /// <param name="getMore">true则读取水印 和 读取当前描述表对应的Rt表的信息
        /// false则只读取sheet层次的描述表属性</param>
        /// <returns>成功为真;失败为假</returns>
        public bool Load(bool getMore = false)
        {
            // These strings are shared by every property in the loop. A failed lookup ends the
            // load.
            string rtfIds = "", fldNames = "";
            // Order: clear propMap; query ES_SheetProp by rtIdInit and, optionally, shInit; build
            // propMap with the print-field lists filled in; query UseFor 0 watermarks the same
            // way; convert watermark text when getMore is set. No transaction is used, and any
            // exception returns false with the error set.
            try
            {
                // Init must have set a template id first.
                if (string.IsNullOrEmpty(rtIdInit))
                {
                    ThrowError("Initialization pending");
                }
                // propMap is emptied before the query, so a failed Load leaves it empty or partly
                // filled.
                propMap.Clear();
                ClearValuesAndFilter();
                MainTable.SetFilter("RtId", rtIdInit, "=");
                // Sheet 0 means every sheet of the template.
                if (shInit > 0)
                {
                    MainTable.SetFilter("SheetId", shInit, "=");
                }
                if (!MainTable.GetList(false, "", "", false, 0, false))
                {
                    ThrowError(MainTable.ErrInfo);
                }
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    ESSheetProp prop = ReadProp(i);
                    // A repeated sheet and name keeps the later row. Key example: "1/Zoom".
                    if (propMap.ContainsKey(prop.Sh + "/" + prop.PropName)) {
                        propMap.Remove(prop.Sh + "/" + prop.PropName);
                    }
                    // The prop is added to the map before its PropValue2 and DisplayValue are
                    // filled in below.
                    propMap.Add(prop.Sh + "/" + prop.PropName, prop);
                    // Overprint rows with PropValue1 "1" get their ids and names rebuilt from
                    // ES_Rtfs, restoring what Save blanked.
                    if (prop.PropName == propNames[18])
                    {
                        if (prop.PropValue1 == "1")
                        {
                            GetPrintFields(prop.RtId, prop.Sh, ref rtfIds, ref fldNames, true);
                            prop.PropValue2 = rtfIds;
                            prop.DisplayValue = fldNames;
                        }
                    }
                    else if (prop.PropName == propNames[20])
                    {
                        // For NotPrint_rngType the lookup runs when PropValue1 is "0", the same
                        // value Save tests.
                        if (prop.PropValue1 == 0.ToString())
                        {
                            GetPrintFields(prop.RtId, prop.Sh, ref rtfIds, ref fldNames, false);
                            prop.PropValue2 = rtfIds;
                            prop.DisplayValue = fldNames;
                        }
                    }
                }
                //读取水印
                waterMarkings.Clear();
                // Watermarks are filtered like Save's delete, by RtId and UseFor 0, plus SheetId
                // when shInit is above zero.
                BOTable wmTable = SubTable("ES_TmpWaterMarking");
                wmTable.SetFilter("RtId", rtIdInit, "=");
                wmTable.SetFilter("UseFor", 0, "=");
                if (shInit > 0)
                {
                    wmTable.SetFilter("SheetId", shInit, "=");
                }
                if (!wmTable.GetList(false, "", "", false, 0, false))
                {
                    ThrowError(wmTable.ErrInfo);
                }
                for (int j = 0; j < wmTable.RecordNum; j++)
                {
                    ESWaterMarking model = ReadWaterMarking(j);
                    // Keyed by SheetId text such as "2". A second row with the same SheetId makes
                    // Add throw, and Load returns false.
                    waterMarkings.Add(model.SheetId.ToString(), model);
                }

                //查询描述表对应的表格,将水印文字中的T*.F*替换为 区域名.字段名
                if (getMore)
                {
                    // WordDesc values are set only when getMore is true; otherwise they stay as
                    // ESWaterMarking leaves them.
                    ReplaceTfWithDesc(rtIdInit);
                }
                return true;
            }
            catch (Exception exc)
            {
                SetErr(exc);
                return false;
            }
        }

        //保存时水印文字中的 区域名.字段名 被转换为了T*.F*格式,这里再替换回去
        private void ReplaceTfWithDesc(string rtId)
        {
            try
            {
                // With no watermarks nothing is looked up. Otherwise the template's tables are
                // loaded through dba and each Word is copied into WordDesc. Then every <T*.F*>
                // token of a simple-style field becomes its <table.field> name.
                if (waterMarkings.Count > 0)
                {
                    ESRtTableRepo repo = new ESRtTableRepo();
                    repo.Connect(dba);
                    ESRtTables tables = repo.GetRtTablesOnRt(rtId, true);//获取一个描述表对应的Table集合
                    if (tables == null)
                    {
                        // A null table set raises an exception carrying the repository's
                        // description, and Load reports it as a failure.
                        throw new Exception(repo.ErrDescription);
                    }

                    string tf, desc;
                    foreach (KeyValuePair<string, ESWaterMarking> pair in waterMarkings)
                    {
                        //轮询水印
                        pair.Value.WaterMarking.WordDesc = pair.Value.WaterMarking.Word;
                        foreach (ESRtTable rameRtTable in tables)
                        {
                            //轮询当前描述表对应的Table
                            if (rameRtTable.Style == CESEnum_TabStyle.simple)
                            {
                                //目前只轮询简单表格了
                                //轮询每个简单表格对应的Field
                                foreach (ESRtField rf in rameRtTable.Fields)
                                {
                                    // Example: table 3 field 7 builds <T3.F7>, which becomes
                                    // <Order.Qty> when the table alias is Order and the field name
                                    // is Qty. The closing bracket keeps <T3.F7> from matching
                                    // inside <T3.F70>.
                                    tf = "T" + rameRtTable.Id + ".F" + rf.Id;
                                    desc = (string.IsNullOrEmpty(rameRtTable.Alias) ? rameRtTable.Name : rameRtTable.Alias)
                                                + "."
                                                + (string.IsNullOrEmpty(rf.Alias) ? rf.Name : rf.Alias);

                                    tf = "<" + tf + ">";
                                    desc = "<" + desc + ">";

                                    //将T*.F*替换为 区域名.字段名
                                    pair.Value.WaterMarking.WordDesc = pair.Value.WaterMarking.WordDesc.Replace(tf, desc);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        #region ToXml

        /// <summary>
        /// 将Sheet属性集转化为XML
        /// 
        /// xml文档结构:  <RTSheetProp>
        ///                 <RT RtId="">
        ///                     <Sheet sh="">
        ///                         <WaterMarking>
        ///                             <Word WordAlign="" angle="" flowtxt=""/>
        ///                             <FontFormat Name = "" PointSize="" Color=""/>
        ///                         </WaterMarking>
        ///                         <Prop PropType="" PropName="" PropValue1="" PropValue2="" DisplayValue=""/>
        ///                         <Prop .... />
        ///                     </Sheet>
        ///                 </RT>
        ///             </RTSheetProp>
        /// </summary>
        /// <returns>XML文档</returns>
        private string GetPropXml()
        {
            // Builds an XML tree from propMap, then from waterMarkings, and returns the root's
            // markup. The root is never appended to doc, which matters when doc is reloaded for
            // each watermark below.
            XmlElement rtElem;
            ESSheetProp prop;
            XmlElement rootElem, sheetElem, propElem;
            string value;
            // The bounds are shared across iterations. Each branch writes attributes only from
            // values it has just set.
            int r1 = 0, c1 = 0, r2 = 0, c2 = 0;
            XmlDocument doc = new XmlDocument();

            #region <RTSheetProp> 根节点
            rootElem = doc.CreateElement("RTSheetProp");
            foreach (KeyValuePair<string, ESSheetProp> pair in propMap)
            {
                prop = pair.Value;
                
                #region <RT RtId=""> 普通属性的子 <Rt>
                // Only one RT element is created. It takes its RtId from the first prop
                // enumerated, and every later prop goes under it regardless of that prop's own
                // RtId.
                if (rootElem.SelectSingleNode("RT") == null)
                {
                    rtElem = doc.CreateElement("RT");
                    rtElem.SetAttribute("RtId", prop.RtId);
                    rootElem.AppendChild(rtElem);
                }
                else
                {
                    rtElem = (XmlElement)rootElem.SelectSingleNode("RT");
                }
                #endregion

                #region <Sheet sh=""> 创建 <Sheet>
                // Sheets are found by XPath on the sh attribute, so all props of one sheet gather
                // under a single Sheet element.
                if (rtElem.SelectSingleNode("Sheet[@sh='" + prop.Sh.ToString() + "']") == null)
                {
                    sheetElem = doc.CreateElement("Sheet");
                    sheetElem.SetAttribute("sh", prop.Sh.ToString());
                    rtElem.AppendChild(sheetElem);
                }
                else
                {
                    sheetElem = (XmlElement)rtElem.SelectSingleNode("Sheet[@sh='" + prop.Sh.ToString() + "']");
                }
                #endregion

                #region <Prop .../> 创建 <Prop ...>
                // Every prop gets the five stored attributes. The branches below may add r1, c1,
                // r2 and c2.
                propElem = doc.CreateElement("Prop");
                sheetElem.AppendChild(propElem);
                propElem.SetAttribute("PropType", prop.PropType.ToString());
                propElem.SetAttribute("PropName", prop.PropName);
                propElem.SetAttribute("PropValue1", prop.PropValue1);
                propElem.SetAttribute("PropValue2", prop.PropValue2);
                propElem.SetAttribute("DisplayValue", prop.DisplayValue);
                #endregion

                #region  <SheetName r1="0" c1="0" r2="0" c2="0" />
                // propNames[0] and [1] are PageHeader and PageFooter. PropValue1 "3" gives r1 = r2
                // = 3, and "2:4" gives r1 = 2 and r2 = 4. Any other text makes int.Parse or the
                // index throw, and the exception reaches Prop's caller.
                if (prop.PropName == propNames[0] | prop.PropName == propNames[1])
                {
                    value = prop.PropValue1;
                    if (Pubfunc.IsNumeric(value))
                    {
                        r1 = int.Parse(value);
                        r2 = int.Parse(value);
                    }
                    else
                    {
                        r1 = int.Parse(value.Split(':')[0]);
                        r2 = int.Parse(value.Split(':')[1]);
                    }
                    propElem.SetAttribute("r1", r1.ToString());
                    propElem.SetAttribute("r2", r2.ToString());
                }

                #endregion
                #region <区域   SheetName r1="0" c1="0" r2="0" c2="0"  />
                else if (prop.PropName == propNames[9])
                {
                    // propNames[9] is PrintArea. xlFunc.rngBound parses PropValue1 into four
                    // bounds, and all four are written only when it returns true.
                    value = prop.PropValue1;
                    if (xlFunc.rngBound(value, ref r1, ref c1, ref r2, ref c2))
                    {
                        propElem.SetAttribute("r1", r1.ToString());
                        propElem.SetAttribute("c1", c1.ToString());
                        propElem.SetAttribute("r2", r2.ToString());
                        propElem.SetAttribute("c2", c2.ToString());
                    }
                }
                #endregion
                #region  <单开字段 r1="0" c1="0" r2="0" c2="0"  />
                else if (prop.PropType == 1)
                {
                    // Any other prop of type 1 is parsed from PropValue2, and only its first row
                    // and column are written.
                    value = prop.PropValue2;
                    if (xlFunc.rngBound(value, ref r1, ref c1, ref r2, ref c2))
                    {
                        propElem.SetAttribute("r1", r1.ToString());
                        propElem.SetAttribute("c1", c1.ToString());
                    }
                }
                #endregion
            }
            #endregion

            // Watermarks are keyed by SheetId text, which serves directly as the sh value. A sheet
            // with a watermark but no props still gets its own Sheet element, and RT falls back to
            // rtIdInit when there are no props.
            foreach (KeyValuePair<string, ESWaterMarking> wmPair in waterMarkings)
            {
                #region 添加 <Sheet><WaterMarking> 节点

                #region  添加 <Sheet> 节点
                if (rootElem.SelectSingleNode("RT") == null)
                {
                    rtElem = doc.CreateElement("RT");
                    rtElem.SetAttribute("RtId", rtIdInit);
                    rootElem.AppendChild(rtElem);
                }
                else
                {
                    rtElem = (XmlElement)rootElem.SelectSingleNode("RT");
                }
                if (rtElem.SelectSingleNode("Sheet[@sh='" + wmPair.Key.ToString() + "']") == null)
                {
                    sheetElem = doc.CreateElement("Sheet");
                    sheetElem.SetAttribute("sh", wmPair.Key.ToString());
                    rtElem.AppendChild(sheetElem);
                }
                else
                {
                    sheetElem = (XmlElement)rtElem.SelectSingleNode("Sheet[@sh='" + wmPair.Key.ToString() + "']");
                }
                #endregion

                // LoadXml replaces doc's content with the watermark's own XML. rootElem is not a
                // child of doc, so it survives the reload. The parsed element belongs to doc and
                // can therefore be appended under sheetElem.
                doc.LoadXml(wmPair.Value.ToXml(false));
                XmlElement wmElem = doc.DocumentElement;
                sheetElem.AppendChild(wmElem);

                #endregion
            }

            // With no props and no watermarks this is an empty RTSheetProp element.
            return rootElem.OuterXml;
        }
        #endregion

        //Sheet.Prop\ss.getXML属性打印后的结果枚举
        private enum PrintFieldsType
        {
            /// <summary>
            /// Values run 0, 1 and 2 in declaration order.
            /// </summary>
            specific = 0,//Print
            All,//Overprint
            none
        }
    }
}
