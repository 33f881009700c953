using ESBasicClass;
using BOItem = ESBasicClass.BOItem;

namespace CLDBConfigSys
{
    /// <summary>
    /// 数据表格样式
    /// </summary>
    public class DataGridStyle : BOItem
    {
        int _ID;
        /// <summary>
        /// 数据表格样式ID标识
        /// </summary>
        public int Id
        {
            get { return _ID; }
            set { _ID = value; }
        }

        int _lngid;
        /// <summary>
        /// Internal, so only this assembly can read or write it. Create fills it from Id.
        /// </summary>
        internal int Lngid
        {
            get { return _lngid; }
            set{	_lngid= value; }
        }
                
        /// <summary>The key as loaded (Lngid), by which an update finds the stored row.</summary>
        internal int OldId
        {
            get { return Lngid; }
            set { Lngid = value; }
        }

        string _Name;
        /// <summary>
        /// 数据表格样式名称
        /// </summary>
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }
        /// <summary>
        /// All colour properties are plain strings that default to null. No format is enforced by
        /// this class.
        /// </summary>
        string _TitBackColor;
        /// <summary>
        /// 标题背景颜色
        /// </summary>
        public string TitBackColor
        {
            get { return _TitBackColor; }
            set { _TitBackColor = value; }
        }

        string _TitFontColor;
        /// <summary>
        /// 标题字体颜色
        /// </summary>
        public string TitFontColor
        {
            get { return _TitFontColor; }
            set { _TitFontColor = value; }
        }

        string _TitFontName;
        /// <summary>
        /// 标题字体名称
        /// </summary>
        public string TitFontName
        {
            get { return _TitFontName; }
            set { _TitFontName = value; }
        }

        /// <summary>
        /// Font sizes and heights are ints that default to 0 if never set. This class applies no
        /// minimum.
        /// </summary>
        int _TitFontSize;
        /// <summary>
        /// 标题字体大小
        /// </summary>
        public int TitFontSize
        {
            get { return _TitFontSize; }
            set { _TitFontSize = value; }
        }

        bool _TitBold;
        /// <summary>
        /// 标题字体_粗体
        /// </summary>
        public bool TitBold
        {
            get { return _TitBold; }
            set { _TitBold = value; }
        }

        bool _TitItalic;
        /// <summary>
        /// 标题字体_斜体
        /// </summary>
        public bool TitItalic
        {
            get { return _TitItalic; }
            set { _TitItalic = value; }
        }

        bool _TitOverLine;
        /// <summary>
        /// 标题字体_上划线
        /// </summary>
        public bool TitOverLine
        {
            get { return _TitOverLine; }
            set { _TitOverLine = value; }
        }

        bool _TitUnderLine;
        /// <summary>
        /// 标题字体_下划线
        /// </summary>
        public bool TitUnderLine
        {
            get { return _TitUnderLine; }
            set { _TitUnderLine = value; }
        }

        bool _TitStrikeout;
        /// <summary>
        /// 标题字体_删除线
        /// </summary>
        public bool TitStrikeout
        {
            get { return _TitStrikeout; }
            set { _TitStrikeout = value; }
        }

        /// <summary>
        /// Any int is accepted here. Only 0 to 8 have a meaning, as listed above, and this class
        /// does not reject other values.
        /// </summary>
        int _TitClrj;
        /// <summary>
        /// 标题字体_对齐方式：0居左 1 居中 2 居右 3 上左 4上中 5 上右 6下左 7下中 8 下右
        /// </summary>
        public int TitClrj
        {
            get { return _TitClrj; }
            set { _TitClrj = value; }
        }

        int _TitHeight;
        /// <summary>
        /// 标题_标题高度
        /// </summary>
        public int TitHeight
        {
            get { return _TitHeight; }
            set { _TitHeight = value; }
        }

        string _CInBackColor;
        /// <summary>
        /// 内容背景颜色
        /// </summary>
        public string CInBackColor
        {
            get { return _CInBackColor; }
            set { _CInBackColor = value; }
        }

        string _CInFontColor;
        /// <summary>
        /// 内容字体颜色
        /// </summary>
        public string CInFontColor
        {
            get { return _CInFontColor; }
            set { _CInFontColor = value; }
        }

        string _CInFontName;
        /// <summary>
        /// 内容字体名称
        /// </summary>
        public string CInFontName
        {
            get { return _CInFontName; }
            set { _CInFontName = value; }
        }

        int _CInFontSize;
        /// <summary>
        /// 内容字体大小
        /// </summary>
        public int CInFontSize
        {
            get { return _CInFontSize; }
            set { _CInFontSize = value; }
        }

        bool _CInBold;
        /// <summary>
        /// 内容字体_粗体
        /// </summary>
        public bool CInBold
        {
            get { return _CInBold; }
            set { _CInBold = value; }
        }

        bool _CInItalic;
        /// <summary>
        /// 内容字体_斜体
        /// </summary>
        public bool CInItalic
        {
            get { return _CInItalic; }
            set { _CInItalic = value; }
        }

        bool _CInOverline;
        /// <summary>
        /// 内容字体_上划线
        /// </summary>
        public bool CInOverline
        {
            get { return _CInOverline; }
            set { _CInOverline = value; }
        }

        bool _CInUnderline;
        /// <summary>
        /// 内容字体_下划线
        /// </summary>
        public bool CInUnderline
        {
            get { return _CInUnderline; }
            set { _CInUnderline = value; }
        }

        bool _CInStrikeout;
        /// <summary>
        /// 内容字体_删除线
        /// </summary>
        public bool CInStrikeout
        {
            get { return _CInStrikeout; }
            set { _CInStrikeout = value; }
        }

        /// <summary>
        /// Uses the same 0 to 8 alignment codes as TitClrj, with no range check.
        /// </summary>
        int _CInClrj;
        /// <summary>
        /// 内容字体_对齐方式：0居左 1 居中 2 居右 3 上左 4上中 5 上右 6下左 7下中 8 下右
        /// </summary>
        public int CInClrj
        {
            get { return _CInClrj; }
            set { _CInClrj = value; }
        }

        int _CInHeight;
        /// <summary>
        /// 内容_内容高度
        /// </summary>
        public int CInHeight
        {
            get { return _CInHeight; }
            set { _CInHeight = value; }
        }

        /// <summary>
        /// Only 0 and 1 are defined. Other values are stored unchanged.
        /// </summary>
        int _CInStyleFlag;
        /// <summary>
        /// 行高模式：0 自动调整 1 手工调整
        /// </summary>
        public int CInStyleFlag
        {
            get { return _CInStyleFlag; }
            set { _CInStyleFlag = value; }
        }

        /// <summary>
        /// Only 0 and 1 are defined, as for CInStyleFlag. Other values are stored unchanged.
        /// </summary>
        int _CInWidthFlag;
        /// <summary>
        /// 列宽模式：0 自动调整 1 手工调整
        /// </summary>
        public int CInWidthFlag
        {
            get { return _CInWidthFlag; }
            set { _CInWidthFlag = value; }
        }

        /// <summary>
        /// No range check is made, so zero or negative row counts are stored as given. It defaults
        /// to 0 until set.
        /// </summary>
        int _CInRowNum;
        /// <summary>
        /// 数据表格每页显示记录条数
        /// </summary>
        public int CInRowNum
        {
            get { return _CInRowNum; }
            set { _CInRowNum = value; }
        }

        /// <summary>
        /// Together with CInTurnTwo this gives the alternating row colours. Both are kept as raw
        /// strings, so a colour that cannot be parsed is not caught here.
        /// </summary>
        string _CInTurnOne;
        /// <summary>
        /// 内容换行色1
        /// </summary>
        public string CInTurnOne
        {
            get { return _CInTurnOne; }
            set { _CInTurnOne = value; }
        }

        string _CInTurnTwo;
        /// <summary>
        /// 内容换行色2
        /// </summary>
        public string CInTurnTwo
        {
            get { return _CInTurnTwo; }
            set { _CInTurnTwo = value; }
        }

        string _CInSelect;
        /// <summary>
        /// 内容行选颜色
        /// </summary>
        public string CInSelect
        {
            get { return _CInSelect; }
            set { _CInSelect = value; }
        }

        string _CInOver;
        /// <summary>
        /// 内容细胞选择颜色
        /// </summary>
        public string CInOver
        {
            get { return _CInOver; }
            set { _CInOver = value; }
        }

        /// <summary>
        /// 创建该数据库对象
        /// </summary>
        internal override void Create()
        {
            // Lngid takes the value of Id at the moment of creation, so set Id before calling
            // Create. Changing Id afterwards leaves Lngid holding the old value. This is the only
            // place in this class that writes Lngid.
            this.Lngid = this.Id;
            // The object is marked as stored only after Lngid has been copied, so an object that
            // reports ExistsInDB always carries a Lngid. This method does no database work itself.
            this.ExistsInDB = true;
        }

        /// <summary>After the style was inserted: its id becomes the stored key and it counts as stored.</summary>
        internal void altSaveFrom_() => Create();
    }
}
