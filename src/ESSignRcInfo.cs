/*
 * Holds one seal workbook record, made of a record id, an RtfId, an RtId, an RttId, a signature id
 * and a protected-content string, along with a keyed list of such records. The list's lookup also
 * accepts a key of "F" followed by a number and falls back to ItemById.
 */
using System;

    /// <summary>
    /// 印章工作簿信息定义
    /// </summary>
    public class ESSignRcInfo : BOItem
    {
        public string RcId;               // 带年度标志的记录Id
        public int RtfId;
        public string RtId;
        public int RttId;
        public int SignId;
        public string ProtectContent { get; set; }
        public bool changed;
        public string BindRtfIds;

        public ESSignRcInfo()
        {
            RcId = "";
            RtfId = 0;
            RtId = "";
            RttId = 0;
            SignId = 0;
            ProtectContent = "";
            changed = false;
        }

        internal override void __SetExistsInDB()
        {
            ExistsInDB = true;
        }
    }

    /// <summary>
    /// 印章工作簿信息列表定义
    /// </summary>
    public class ESSignRcInfos : BOList<ESSignRcInfo>
    {
        public void Add(ESSignRcInfo item)
        {
            // Keys the item by the plain RtfId text, so RtfId 12 gives key "12", while the
            // repository's list loader keys by "F12".
            Add(item.RtfId.ToString(), item);
        }

        public new ESSignRcInfo Item(string key)
        {
            if (ContainsKey(key))
                return (ESSignRcInfo)base.Item(key);

            // A key that is absent and does not start with "F" yields null; "F12" parses to 12 and
            // is looked up by id.
            if (key.Substring(0, 1) != "F")
                return null;

            Int32 iFileId = 0;
            if (!Int32.TryParse(key.Substring(1), out iFileId))
                return null;
            return ItemById(iFileId);
        }
    }
