/*
 * Represents an initial-data auto task: the RtId it belongs to and an XmlData parameter document,
 * with the constructor fixing TaskType to InitData; ESInitDataTasks is the list type that holds
 * these tasks. ShowDesc parses XmlData and builds multi-line text from its para element: the data
 * source, the main table, each detail table with its jion pk/fk pairs, the workflow option and the
 * filler setting. Label text comes from em.gby, and the tab and newline strings lay out the
 * nesting.
 */
using System;

public class ESInitDataTask : ESAutoTask
{
    /// <summary>
    /// 与基类ESAutoTask中的Id属性相同
    /// </summary>
    //需要留着。不能覆盖基类的属性。
    public int TaskId;
    
    public string RtId = "";

    public string XmlData = "";

    public ESInitDataTask()
    {
        TaskType = CESEnum_AutoTaskType.InitData;
    }

    public string ShowDesc()
    {
        // An empty XmlData returns "" without parsing; otherwise LoadXml throws on malformed XML,
        // and nPara is used without a null check, so the document needs a para child.
        if (string.IsNullOrEmpty(XmlData)) { return ""; }

        string tab = "    ";
        string cr = Environment.NewLine;
        string desc = "";

        System.Xml.XmlDocument x = new System.Xml.XmlDocument();
        x.LoadXml(this.XmlData);
        System.Xml.XmlElement xSet = x.DocumentElement;
        System.Xml.XmlElement nPara = (System.Xml.XmlElement)xSet.SelectSingleNode("para");

        // An absent ds attribute falls back to DataBase; any value other than DataBase is shown
        // with the file label.
        desc += em.gby("86816", "数据来自：") + (Pubfunc.getNodeAttr(nPara, "ds", (int)CESEnum_SourceDataFrom.DataBase) == (int)CESEnum_SourceDataFrom.DataBase ? em.gby("86817", "数据表") : em.gby("86818", "文件")) + cr;
        desc += cr;
        desc += em.gby("86819", "主表：") + (Pubfunc.getNodeAttr(nPara, "mt", "")) + cr;
        desc += cr;

        foreach (System.Xml.XmlElement n in nPara.SelectNodes("t"))
        {
            desc += em.gby("86820", "明细表：") + Pubfunc.getNodeAttr(n, "name", "") + cr;
            desc += tab + em.gby("86821", "条件：") + cr;
            foreach (System.Xml.XmlElement ngJion in n.SelectNodes("jion"))
            {
                desc += tab + tab + em.gby("86822", "主键字段：") + Pubfunc.getNodeAttr(ngJion, "pk", "") + "=" + em.gby("86823", "明细字段：") + Pubfunc.getNodeAttr(ngJion, "fk", "") + cr;
            }
        }
        desc += cr;


        #region -- 流程
        // Only importAsFill and importAsComplete add a workflow section; any other value,
        // including the none fallback, adds nothing.
        int wfOp = Pubfunc.getNodeAttr(nPara, "wfOption", (int)CESEnum_wfoption.none);
        if (wfOp == (int)CESEnum_wfoption.importAsFill)
        {
            desc += em.gby("86824", "流程：") + cr;

            desc += tab + em.gby("86825", "导入数据视为流程第一步的暂存，在填报人的待办事宜中。") + cr;
            desc += cr;
        }
        else if (wfOp == (int)CESEnum_wfoption.importAsComplete)
        {
            desc += em.gby("86824", "流程：") + cr;

            desc += tab + em.gby("86826", "导入数据视为流程的以下步骤已完成，后续步骤待办。") + cr;
            string wfsm = Pubfunc.getNodeAttr(nPara, "wftName", "");
            desc += tab + tab + wfsm + cr;
            desc += cr;
        }
        #endregion

        #region -- 填报人
        // With the specifyThis fallback, the fixed filler name is shown; any other option shows
        // the main-table field named by fillerField instead.
        int fillerOp = Pubfunc.getNodeAttr(nPara, "fillerOption", (int)CESEnum_fillereoption.specifyThis);
        string filer = Pubfunc.getNodeAttr(nPara, "filler", "");
        string fillFld = Pubfunc.getNodeAttr(nPara, "fillerField", "");
        if (fillerOp == (int)CESEnum_fillereoption.specifyThis)
        {
            desc += em.gby("86827", "填报人：") + filer + cr;
        }
        else
        {
            desc += em.gby("86827", "填报人：") + cr;
            desc += tab + em.gby("86828", "主表此字段表示填报人姓名：") + fillFld + cr;
        }
        #endregion
        
        return desc;
    }
}

public class ESInitDataTasks : BOList<ESInitDataTask>
{
}
