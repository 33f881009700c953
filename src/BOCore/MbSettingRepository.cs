/*
 * Holds the app-wide mobile settings as a single row and moves that row between the table and an
 * MbSetting object. MbSetting supplies defaults for new objects. The repository registers the
 * columns in Init_, reads the row with GetMbSetting through mapMbSetting, and writes it with Save
 * through mapBOAttr. The login background image is kept as a blob: reading takes a file path from
 * GetFldSource and renames that file to end in .jpg, and writing resolves the object's path to a
 * file to load into the blob. Save inserts with SettingId 1 the first time and updates on later
 * calls.
 */
using ObraVan;
using System;

namespace BOCore
{
    // general setting for ESMobile app
    public class MbSetting
    {
        int settingId;
        int fillInReturnPage;
        int showAllClass;
        string workItemPrompt;
        bool barcodeSearchForm;
        string appTitle;

        Enum_ScenarioLayout scenarioLayout;

        string loginBgImg;
        string loginFont;

        string style;

        /// <summary>
        /// SettingId 0 means the row has not been stored yet; Save then writes it as 1.
        /// </summary>
        public int SettingId
        {
            get { return settingId; }
            set { settingId = value; }
        }
        public int FillInReturnPage
        {
            get { return fillInReturnPage; }
            set { fillInReturnPage = value; }
            //0:功能目录 1:工作项页面
        }
        public int ShowAllClass
        {
            get { return showAllClass; }
            set { showAllClass = value; }
            //0:只显示最末级Class 1:显示全部Class
        }
        public string WorkItemPrompt
        {
            get { return workItemPrompt; }
            set { workItemPrompt = value; }
        }
        public bool BarcodeSearchForm
        {
            get { return barcodeSearchForm; }
            set { barcodeSearchForm = value; }
        }
        public string AppTitle
        {
            get { return appTitle; }
            set { appTitle = value; }
        }
        public Enum_ScenarioLayout ScenarioLayout {
            get { return scenarioLayout; }
            set { scenarioLayout = value; }
        }
        /// <summary>
        /// These public fields keep their initial values only on objects built directly;
        /// mapMbSetting overwrites every one with the stored column.
        /// </summary>
        public string LoginTitle = "";
        public int LoginHeightRatio = 20; //登录页面上方背景块高度占总高度的1/n
        public string LoginBgColor = "#73D8FF"; //登录页上方背景块颜色
        public string LoginFontColor = "#333333"; //登录页标题颜色
        public string LoginBgImg //登录页上方背景块图片
        {
            get { return loginBgImg; }
            set { loginBgImg = value; }
        }
        public string LoginFont
        {
            get { return loginFont; }
            set { loginFont = value; }
        }
        public int LoginFontSize = 24;
        public int LabelSpan = 4;
        //以下3个属性为最外层容器的css属性
        public string ThemeColor = "#1890ff"; // 主题色
        public string BgColor = ""; //背景色，优先级大，若已设置，则显示背景色，不显示背景图
        public string RequireColor = "#D33115"; //*号颜色
        public string Style
        {
            get { return style; }
            set { style = value; }
        }

        /// <summary>
        /// New objects start with the updown layout; other fields use their initializers or type
        /// defaults.
        /// </summary>
        public MbSetting()
        {
            this.ScenarioLayout = Enum_ScenarioLayout.updown;
        }
    }
    
    // 它是单体
    public class MbSettingRepository : BOSet
    {
        /// <summary>
        /// Registers the columns, with SettingId as the only key. GetMbSetting reads without a
        /// filter, so the table is treated as holding a single settings row.
        /// </summary>
        protected override void Init_()
        {
            MainTable.SetTableName("ES_MbSetting", "", "", "", "");
            MainTable.AddField("SettingId", ESDataTypes.Integer, "", "",
                0, true, //ID字段需要设为isKey=True
                CESEnum_SysId.none,
                false,
                "", //最小值
                "", //最大值
                0, //字段长度
                false,
                true, "", 0, "", "", false, false,
                true, true, "", false, false);

            MainTable.AddField("FillInReturnPage", ESDataTypes.Integer, "", "",
                0, false,
                CESEnum_SysId.none,
                false,
                "", //最小值
                "", //最大值
                0, //字段长度
                false,
                true, "", 0, "", "", false, false,
                true, true, "", false, false);

            MainTable.AddField("ShowAllClass", ESDataTypes.Integer, "", "",
                0, false,
                CESEnum_SysId.none,
                false,
                "", //最小值
                "", //最大值
                0, //字段长度
                false,
                true, "", 0, "", "", false, false,
                true, true, "", false, false);

            MainTable.AddField("WorkItemPrompt", ESDataTypes.String, "", "",
                0, false,
                CESEnum_SysId.none,
                false,
                "", //最小值
                "", //最大值
                0, //字段长度
                false,
                true, "", 0, "", "", false, false,
                true, true, "", false, false);

            // Stored as an integer; the mappings turn it into the bool BarcodeSearchForm as 1 or
            // 0.
            MainTable.AddField("BarcodeSearchForm", ESDataTypes.Integer, "", "",
                0, false,
                CESEnum_SysId.none,
                false,
                "", //最小值
                "", //最大值
                0, //字段长度
                false,
                true, "", 0, "", "", false, false,
                true, true, "", false, false);

            MainTable.AddField("AppTitle", ESDataTypes.String, "", "",
                0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);

            MainTable.AddField("ScenarioLayout", ESDataTypes.Integer, "", "",
                0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);

            // UpdTime is registered, but neither mapping reads or writes it.
            MainTable.AddField("UpdTime", ESDataTypes.DateTime, "", "",
                0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);

           

            // ==============20211007 新增登录页设置属性=======================
            MainTable.AddField("LoginTitle", ESDataTypes.String, "", "",
                0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);

            MainTable.AddField("LoginHeightRatio", ESDataTypes.Integer, "", "",
                0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);

            MainTable.AddField("LoginBgColor", ESDataTypes.String, "", "",
               0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);

            MainTable.AddField("LoginFontColor", ESDataTypes.String, "", "",
               0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);

            // LoginBgImg is a blob column. It is read through GetFldSource and written through
            // SetFldBlob from a file path, not through the plain value calls.
            MainTable.AddField("LoginBgImg", ESDataTypes.Blob, "", "",
                0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);

            MainTable.AddField("LoginFont", ESDataTypes.String, "", "",
               0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);

            MainTable.AddField("LoginFontSize", ESDataTypes.Integer, "", "",
               0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);

            MainTable.AddField("LabelSpan", ESDataTypes.Integer, "", "",
               0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);

            // 移动端首页的背景样式dan一些优先级更大的第三方组件的主题色,用到的专有css属性：theme-color
            MainTable.AddField("ThemeColor", ESDataTypes.String, "", "",
               0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);

            // 首页的背景css属性：background-color。 此属性有值，则默认使用其背景色，不使用背景图片。
            MainTable.AddField("BgColor", ESDataTypes.String, "", "",
               0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);

            // 必录标签颜色和背景的节点是相同的, 用到的专有css属性：require-color
            MainTable.AddField("RequireColor", ESDataTypes.String, "", "",
               0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
            MainTable.AddField("Style", ESDataTypes.String, "", "",
              0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", 0, "", "", false, false, true, true, "", false, false);
        }

        public MbSettingRepository()
            : base()
        {
            Init_();
        }

        /// <summary>
        /// Connects after the parameterless constructor has registered the fields.
        /// </summary>
        public MbSettingRepository(CESTypeConnState c)
            : this()
        {
            Connect(c);           
        }

        /// <summary>
        /// Fills every setting from row recI, replacing the constructor's layout and field
        /// defaults. Besides mapping values, it renames the login image file on disk and clears a
        /// Style that holds only a double quote.
        /// </summary>
        private MbSetting mapMbSetting(int recI = 0)
        {
            MbSetting x = new MbSetting();
            x.SettingId = MainTable.GetFldValue<int>("SettingId", recI);
            x.FillInReturnPage = MainTable.GetFldValue<int>("FillInReturnPage", recI);
            x.ShowAllClass = MainTable.GetFldValue<int>("ShowAllClass", recI);
            x.WorkItemPrompt = MainTable.GetFldValue<string>("WorkItemPrompt", recI);
            // Only a stored 1 means true; 0, 2 or any other value gives false.
            x.BarcodeSearchForm = MainTable.GetFldValue<int>("BarcodeSearchForm", recI) == 1;
            x.AppTitle = MainTable.GetFldValue<string>("AppTitle", recI);
            // The stored integer is cast to Enum_ScenarioLayout as is; a value with no named
            // member stays a bare number.
            x.ScenarioLayout = (Enum_ScenarioLayout)MainTable.GetFldValue<int>("ScenarioLayout", recI);

            x.LoginTitle = MainTable.GetFldValue<string>("LoginTitle", recI);
            x.LoginHeightRatio = MainTable.GetFldValue<int>("LoginHeightRatio", recI);
            x.LoginBgColor = MainTable.GetFldValue<string>("LoginBgColor", recI);
            x.LoginFontColor = MainTable.GetFldValue<string>("LoginFontColor", recI);
            // GetFldSource yields a file path here, and that path is what the object keeps.
            x.LoginBgImg = MainTable.GetFldSource("LoginBgImg", recI);
            // 某些图片文件没办法直接显示在网页上，需要设置后缀名
            if (string.IsNullOrWhiteSpace(x.LoginBgImg) == false)
            {
                // Renames the file on disk to the path plus .jpg. File.Move throws if that name
                // already exists, and each read appends .jpg again to the path GetFldSource
                // returns.
                System.IO.File.Move(x.LoginBgImg, x.LoginBgImg + ".jpg");
                x.LoginBgImg = x.LoginBgImg + ".jpg";
            }
            x.LoginFont = MainTable.GetFldValue<string>("LoginFont", recI);
            x.LoginFontSize = MainTable.GetFldValue<int>("LoginFontSize", recI);
            x.LabelSpan = MainTable.GetFldValue<int>("LabelSpan", recI);

            x.ThemeColor = MainTable.GetFldValue<string>("ThemeColor", recI);
            x.BgColor = MainTable.GetFldValue<string>("BgColor", recI);
            x.RequireColor = MainTable.GetFldValue<string>("RequireColor", recI);
            x.Style = MainTable.GetFldValue<string>("Style", recI);
            // A Style made of a single double-quote character becomes an empty string on the
            // object.
            if (string.IsNullOrEmpty(x.Style) == false && x.Style == "\"")
            {
                x.Style = "";
            }
            return x;
        }

        /// <summary>
        /// When filePath is given, it names the file to load into the LoginBgImg blob; when it is
        /// blank, the path is derived from x.LoginBgImg.
        /// </summary>
        private void mapBOAttr(MbSetting x, string filePath = "")
        {
            MainTable.SetFldValue("SettingId", x.SettingId, x.SettingId);
            MainTable.SetFldValue("FillInReturnPage", x.FillInReturnPage);
            MainTable.SetFldValue("ShowAllClass", x.ShowAllClass);
            MainTable.SetFldValue("WorkItemPrompt", x.WorkItemPrompt);
            // Written as 1 or 0, matching the read side, which treats only 1 as true.
            MainTable.SetFldValue("BarcodeSearchForm", x.BarcodeSearchForm?1:0);
            MainTable.SetFldValue("AppTitle", x.AppTitle);
            MainTable.SetFldValue("ScenarioLayout", x.ScenarioLayout);         
            MainTable.SetFldValue("LoginTitle", x.LoginTitle);
            MainTable.SetFldValue("LoginHeightRatio", x.LoginHeightRatio);
            MainTable.SetFldValue("LoginBgColor", x.LoginBgColor);
            MainTable.SetFldValue("LoginFontColor", x.LoginFontColor);
            // Paths starting with chart/ are resolved against the part of workDir before \chart\.
            // For example, workDir C:\app\chart\tmp and chart/img/a.jpg give
            // C:\app\chart\img\a.jpg. If workDir has no \chart\ segment, IndexOf returns -1 and
            // Substring throws. Other values only have their slashes turned into backslashes.
            if(string.IsNullOrWhiteSpace(filePath) && string.IsNullOrWhiteSpace(x.LoginBgImg) == false)
            {
                if (x.LoginBgImg.StartsWith("chart/") == true)
                {
                    filePath = this.st.loginInfo.workDir.Substring(0, 
                        this.st.loginInfo.workDir.IndexOf(@"\chart\"))
                        + @"\" + x.LoginBgImg.Replace("/", @"\");
                }
                else
                {
                    filePath = x.LoginBgImg.Replace("/", @"\");
                }
            }
            MainTable.SetFldBlob("LoginBgImg", filePath);
            MainTable.SetFldValue("LoginFontColor", x.LoginFontColor);
            MainTable.SetFldValue("LoginFont", x.LoginFont);
            MainTable.SetFldValue("LoginFontSize", x.LoginFontSize);
            MainTable.SetFldValue("LabelSpan", x.LabelSpan);
            MainTable.SetFldValue("ThemeColor", x.ThemeColor);
            MainTable.SetFldValue("BgColor", x.BgColor);
            MainTable.SetFldValue("RequireColor", x.RequireColor);
            MainTable.SetFldValue("Style", x.Style);
        }

        /// <summary>
        /// Reads the single row with no filter. A failed read or an empty table sets the error and
        /// returns null, so callers must handle a missing settings row.
        /// </summary>
        public MbSetting GetMbSetting()
        {
            this.ClearErr();
            this.ClearValuesAndFilter();
            if(MainTable.GetOne() == false || MainTable.RecordNum == 0)
            {
                SetErr(MainTable.ErrInfo);
                return null;
            }
            MbSetting res = this.mapMbSetting();
            return res;            
        }

        /// <summary>
        /// SettingId 0 marks settings not yet stored. The id is fixed to 1 before mapping so the
        /// key is written, and the row is inserted. Any other id updates the row. Because
        /// x.SettingId is already 1 when the insert fails, a retry with the same object takes the
        /// update branch. EndTrans runs on every exit with notCmted.
        /// </summary>
        public bool Save(MbSetting x)
        {
            bool notCmted = false;
            try
            {
                BeginTrans(ref notCmted);
                this.ClearValuesAndFilter();
                if (x.SettingId == 0)
                {
                    x.SettingId = 1;
                    this.mapBOAttr(x);

                    if (MainTable.Add2DB(-1,"",true) == false)
                    {
                        SetErr(MainTable.ErrInfo);
                        return false;
                    }                   
                }
                else
                {
                    this.mapBOAttr(x);
                    if (MainTable.Update2DB() == false)
                    {
                        SetErr(MainTable.ErrInfo);
                        return false;
                    }
                }               
                return CommitTrans(ref notCmted);
            }
            catch (Exception e)
            {
                SetErr("Error in MbSettingRepository.Save: " + e.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally
            {
                EndTrans(notCmted);
            }
        }

        /// <summary>
        /// Empty: mapping runs through mapMbSetting and mapBOAttr.
        /// </summary>
        protected override void GetBO_()
        {
        }

        protected override void SetBO_()
        {
        }
    }
}
