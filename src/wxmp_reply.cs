using System;
using System.Collections.Generic;
using System.Linq;

public class WxMpReply
{
    public List<WxMpReplyFill> Fills { get; set; }

    /// <summary>
    /// Pairs each space-separated name in InputParams with the word at the same position in val,
    /// joined by commas. With InputParams "A B C" and val "x y", the result is "A:x,B:y,C:". Extra
    /// words in val are dropped, and repeated spaces never produce empty entries.
    /// </summary>
    public string MakeInputVals(string val)
    {
        if (string.IsNullOrEmpty(InputParams))
            return string.Empty;

        // A null message is treated as empty text, so every parameter still appears with an empty
        // value.
        if (val==null)
        {
            val = "";
        }

        // 请求消息由null异常变为了空字符串
        // 微信入口兼容
        var arr = val.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        return string.Join(",", InputParams.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
             .Select((b, i) =>
             string.Format("{0}:{1}", b, arr.Length>i ? arr[i] : (""))));
    }

    public int Id { get; set; }

    /// <summary>
    /// The in-prefixed copies hold the values read from storage. Save passes them next to the
    /// current values, so the key and unique fields can be compared with their stored originals.
    /// </summary>
    internal int inId { get; set; }

    /// <summary>
    /// 商家编号
    /// </summary>
    public int WxMpId { get; set; }

    /// <summary>
    /// 商家编号原始值
    /// </summary>
    internal int inWxMpId { get; set; }

    /// <summary>
    /// 回复规则名称
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// 回复规则名称
    /// </summary>
    internal string inName { get; set; }

    /// <summary>
    /// 回复类型
    /// </summary>
    public int ReplyType { get; set; }

    /// <summary>
    /// 使用情景说明
    /// </summary>
    public string UseDesc { get; set; }

    /// <summary>
    /// 是否要求关键字匹配
    /// </summary>
    public bool NeedInputKey { get; set; }

    /// <summary>
    /// 匹配关键字
    /// </summary>
    public string RuleKey { get; set; }

    /// <summary>
    /// 匹配关键字（关键字唯一时，数据进入字段会自动覆盖，这时需用关键字原始值做逻辑判断）
    /// </summary>
    internal string inRuleKey { get; set; }

    /// <summary>
    /// 参数说明（如：ABC 有3个参数：分别为姓名，收件人，地址）
    /// </summary>
    public string InputParams { get; set; }

    /// <summary>
    /// 选数据集
    /// </summary>
    public string Dts { get; set; }

    /// <summary>
    /// 过滤查询条件
    /// </summary>
    public string Filter { get; set; }

    public int CreUId { get; set; }

    public string CreUName { get; set; }

    public DateTime CreTime { get; set; }

    public int UpdUId { get; set; }

    public string UpdUName { get; set; }

    public DateTime UpdTime { get; set; }

    /// <summary>
    /// 其他人可改
    /// </summary>
    public bool OtherCanUpd { get; set; }

    /// <summary>
    /// 使用跳出情况
    /// </summary>
    public bool UseIsNull { get; set; }

    /// <summary>
    /// 回复内容
    /// </summary>
    public string ReplyContent { get; set; }

    /// <summary>
    /// 是否使用个人信息
    /// </summary>
    public bool UsePersonalRegInfo { get; set; }

    public string Spec { get; set; }

    /// <summary>
    /// 返回行数
    /// </summary>
    public int TopN { get; set; }

    /// <summary>
    /// New rules default to requiring a keyword, allowing edits by others and UseIsNull on. Fills
    /// starts empty, never null, so Count can be read without a check.
    /// </summary>
    public WxMpReply()
    {
        OtherCanUpd = true;
        UseIsNull = true;
        NeedInputKey = true;
        Fills = new List<WxMpReplyFill>();
    }
}

public class WxMpReplyFill
{
    public string Name { get; set; }

    /// <summary>
    /// 字段表达式
    /// </summary>
    public string Expr { get; set; }
}
