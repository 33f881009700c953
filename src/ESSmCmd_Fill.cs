using System.Collections.Generic;

    /// <summary>
    /// 文本填充类
    /// 包括文本填充指令、存储业务代码与对应的文本指令类、以及后续的子标签签章信息
    /// </summary>
    public class ESSmCmd_Fill : BOItem
    {

        internal int _CmdId;
        public int CmdId { get; internal set; }
        public int AppId;
        /// <summary>
        /// Only the values 0 to 3 are listed here; any other value has no listed meaning.
        /// </summary>
        public int CmdType;//操作类型：0-填充文本；1-签章；2-节点绑定；3-填充，忽略节点
        public string CmdName = "";
        public string CmdName_0 = "";//原始填充指令或筛选条件
        internal string _CmdName_ = "";//解析后的指令或筛选条件。
        public string CmdDesc = "";
        public string RtId = "";
        public string Spec = "";//规则
        public string SepaSigT = "";//文头元素标题--后续附加签章
        public string SepaSigR = "";//文尾元素名称--后续附加签章
        public string SepaSigF = "";//元素名称--后续附加签章
        //<RootName> + <WB><WS><WC><WV><EI><ECS><EB><ES>

        //以下是后期追加的签章信息
        internal string TorSign = "";
        /// <summary>
        /// 后期追加的签章信息,文头签章
        /// </summary>
        internal Dictionary<string, string> DicSigTor = new Dictionary<string, string>();
        /// <summary>
        /// 后期追加的签章信息,文尾签章
        /// </summary>
        internal Dictionary<string, string> DicSigTal = new Dictionary<string, string>();
        /// <summary>
        /// 后期追加的签章信息,内部签章
        /// </summary>
        internal Dictionary<string, string> DicSigIn = new Dictionary<string, string>();

        /// <summary>
        /// Marking the command as stored also snapshots its id into _CmdId and its name into
        /// CmdName_0, so that later edits can be compared with these values.
        /// </summary>
        internal override void __SetExistsInDB() { ExistsInDB = true; _CmdId = CmdId; CmdName_0 = CmdName; }

        /// <summary>The repository marks a saved command stored by this name.</summary>
        internal override void __n517a53d11601961337305597() => __SetExistsInDB();

        /// <summary>The stored id, by the name the repository uses for _CmdId.</summary>
        internal int cry { get => _CmdId; set => _CmdId = value; }

        /// <summary>The database of the command's application (ES_v_SmCmdFill.Db).</summary>
        internal string crz = "";

        /// <summary>The field information of Spec: table id to table name, field id to field name, field id to base type.</summary>
        internal Dictionary<string, string> csc = new Dictionary<string, string>();
        internal Dictionary<string, string> csd = new Dictionary<string, string>();
        internal Dictionary<string, string> csb = new Dictionary<string, string>();
    }
