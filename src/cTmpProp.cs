/// <summary>
/// Template protection, saving, printing and filling settings, kept together per template.
/// </summary>
public class cTmpProp
{
    /// <summary>
    /// 锁定单元格
    /// </summary>
    public bool SelLockedCell;
    /// <summary>
    /// 隐藏公式
    /// </summary>
    public bool LockFormula;
    /// <summary>
    /// 打开Excel时就保护
    /// </summary>
    public bool ProtectOnOpen;
    /// <summary>
    /// 禁止复制
    /// </summary>
    public bool NoPaste;
    /// <summary>
    /// 只粘贴值
    /// </summary>
    public bool PasteVOnly;
    /// <summary>
    /// 检查有效性
    /// </summary>
    public bool CheckValid;
    /// <summary>
    /// 检查数据类型
    /// </summary>
    public bool CheckDataType;
    /// <summary>
    /// 是否保存为文件
    /// </summary>
    public bool SaveFile;
    /// <summary>
    /// 忽略保存
    /// </summary>
    public bool IgnoreFile;
    /// <summary>
    /// 保存时弹出窗口
    /// </summary>
    public bool PopWinOnSave;
    /// <summary>
    /// 保存后提示
    /// </summary>
    public bool PromptNext;
    /// <summary>
    /// 静默提示
    /// </summary>
    public bool PromptNextSilent;
    /// <summary>
    /// 提示自动打印
    /// </summary>
    public CESEnum_PromptPrint PromptPrint;
    /// <summary>
    /// 对网页填报
    /// </summary>
    public bool WebFillable;
    /// <summary>
    /// 可下载副本
    /// </summary>
    public bool CanDownload;
    /// <summary>
    /// 制作网页
    /// </summary>
    public bool MakeWeb;
    /// <summary>
    /// 保护类型
    /// </summary>
    public CESEnum_ProtectType ProtectType;
    /// <summary>
    /// 禁止保存和打印
    /// </summary>
    public bool NoSaveNoPrint;
    /// <summary>
    /// 查询结果需保存至本地
    /// </summary>
    public bool QrySaveLocal;
    /// <summary>
    /// 退出前提示保存
    /// </summary>
    public bool QryClosePromptSave;
    /// <summary>
    /// 套用对应格式
    /// </summary>
    public bool SetFormat;
    /// <summary>
    /// 退出后取消保护
    /// </summary>
    public bool LocalUnprotect;
    /// <summary>
    /// 保存后即关闭
    /// </summary>
    public bool CloseAfterSave;
    /// <summary>
    /// 保存后不需提示
    /// </summary>
    public bool NoPromptAfterSave;
    /// <summary>
    /// 保存缩略图
    /// </summary>
    public bool MakeThumbnail;
    /// <summary>
    /// 是否弹出关闭前的提示框
    /// </summary>
    public bool PopMsgBoxOnClose;
    /// <summary>
    /// 弃用DisableEventWhenGetFinger
    /// </summary>
    public bool DisableExlEventWhenGetFinger;
    /// <summary>
    /// 导出文件类型
    /// </summary>
    public CESEnum_ExportFileType ExportFileType;
    /// <summary>
    /// 计算并保存公式
    /// </summary>
    public bool CalculationFormula;
    /// <summary>
    /// 仅更新后计算并保存公式
    /// </summary>
    public bool CalculationFormulaUpd;
    /// <summary>
    /// 是否定时保存
    /// </summary>
    public bool TimingSave;
    /// <summary>
    /// 定时保存间隔
    /// </summary>
    public int TimingSaveInterval;
    /// <summary>
    /// 定时保存间隔单位
    /// </summary>
    public CESEnum_TimeUnit TimingSaveIntervalUnit = CESEnum_TimeUnit.tuSecond;
    /// <summary>
    /// 网络文件是否继承设置
    /// </summary>
    public bool InheritNFS = true;
    /// <summary>
    /// 保存文件到网络
    /// </summary>
    public bool SaveFileInNFS;
    /// <summary>
    /// 平均打印份数
    /// </summary>
    public int PrintTimes;
    /// <summary>
    /// 保存时保护
    /// </summary>
    public bool ProtectOnExport;
    /// <summary>
    /// 导出时保护状态变更
    /// </summary>
    public bool ProtectOnExportChg;
    /// <summary>
    /// 导出系统列
    /// </summary>
    public bool ExportSysCol;
    /// <summary>
    /// 允许检查系统列变化
    /// </summary>
    public bool AllowSysCol;
    /// <summary>
    /// 汇总单据
    /// </summary>
    public bool MergeLink;
    /// <summary>
    /// 动态周期填报
    /// </summary>
    public bool RuleCycle;
    /// <summary>
    /// 禁止保留旧版复制
    /// </summary>
    public bool ForbiddenCopyNew;
    /// <summary>
    /// 使用WF打印文件
    /// </summary>
    public bool UseWfPrintRead = true;
    /// <summary>
    /// 填报周期类型
    /// </summary>
    public int RepType;
    /// <summary>
    /// 填报期？
    /// </summary>
    public int RepCycle;
    /// <summary>
    /// 汇总期？
    /// </summary>
    public int CycleType;
    /// <summary>
    /// 自动各项周期填报条件，0代表不启用条件
    /// </summary>
    public int AutoFillRtfId;
    /// <summary>
    /// 自动填报规则，格式:RtIdd:RtfId:值;RtIdd:RtfId:值;...
    /// </summary>
    public string AutoSaveFillRtfIds = "";
    /// <summary>
    /// 启用共享级文档
    /// </summary>
    public bool EnableShareDoc;
    /// <summary>
    /// 保存锁定资源数据
    /// </summary>
    public bool LockSyncData;
    /// <summary>
    /// 缩略图在Grid中显示
    /// </summary>
    public bool ThumbShowInGrid;
    /// <summary>
    /// 鼠标悬停显示大图
    /// </summary>
    public bool MouseEnterShowPic;
    /// <summary>
    /// 允许作者删除关联记录
    /// </summary>
    public bool RelDocSelfDel;
    /// <summary>
    /// 允许管理员删除关联记录
    /// </summary>
    public bool RelDocAdminDel;
    /// <summary>
    /// 粘贴保留公式
    /// </summary>
    public bool PasteKeepFormula;

    private string m_protectPwd;
    public string ProtectPwd
    {
        get { return m_protectPwd; }
        set { m_protectPwd = value; }
    }
    /// <summary>
    /// Encrypted form of ProtectPwd for storage. An empty value maps to empty in both directions,
    /// so no cipher call is made for it.
    /// </summary>
    internal string EncProtectPwd
    {
        get
        {
            if (string.IsNullOrEmpty(ProtectPwd)) return "";
            else return DBHelper.EncryptSM4(ProtectPwd, "YOUR_SM4_KEY");
        }
        set
        {
            if(string.IsNullOrEmpty(value))
            {
                ProtectPwd = "";
                return;
            }
            // Decrypting back into ProtectPwd means the plain value is what the rest of the code
            // reads.
            ProtectPwd = DBHelper.DecryptSM4(value, "YOUR_SM4_KEY");
        }
    }

    /// <summary>The protection password as ES_Tmp.RtPwd stores it (the encrypted form).</summary>
    internal string RtPwd
    {
        get { return EncProtectPwd; }
        set { EncProtectPwd = value; }
    }

    private CESEnum_WaterMarkingUseType m_waterMarkingUseType;
    public CESEnum_WaterMarkingUseType WaterMarkingUseType
    {
        get { return m_waterMarkingUseType; }
        set { m_waterMarkingUseType = value; }
    }

    /// <summary>
    /// 电子水印
    /// </summary>
    public ESWaterMarking ESWaterMarking = new ESWaterMarking();
}
