/*
 * Holds the settings of a form control whose values come from one field of a data table or from a
 * fixed value set. Rela_InDie turns Ds, VFldName and the order field into a distinct simple query
 * rule, stores its relation and spec, then applies any pending table or field renames to its own
 * names. ConstructionVFldStdof writes the same settings as an std XML element.
 */
using System;
using System.Xml;

public class ESStdFormControl : StdBase
{
    public int VFldId = 0;
    public string VFldName = "";

    //排序字段
    public int OrderFldId = 0;
    public string OrderFldName = "";
    public CESEnum_OrdType OrderType = CESEnum_OrdType.eOrderByNone;

    //最大行数
    public int MaxOfRow = 3;
    public CESEnum_StdFormControlType ControlType = CESEnum_StdFormControlType.ecesCombo;

    private string _ExpSpec = "";
    public string ExpSpec { get { return _ExpSpec; } set { _ExpSpec = value; } }
    private CESType_StdDt _Ds = new CESType_StdDt();
    public CESType_StdDt Ds { get { return _Ds; } }
    private ESStdValSet _ValSet = new ESStdValSet();
    public ESStdValSet ValSet { get { return _ValSet; } }
    private ESType_RuleRelation _Rela = new ESType_RuleRelation();
    /// <summary>
    /// Replaced as a whole by each successful Rela_InDie call, so a reference taken earlier keeps
    /// the previous relation.
    /// </summary>
    internal ESType_RuleRelation gvv { get { return _Rela; } }

    public string DtName { get { return Ds.DtName; } set { Ds.DtName = value; } }
    /// <summary>Parses the control's query again (Rela_InDie), renaming a table and fields on the way.</summary>
    internal void ReloadFilter_(CESTypeConnState st, string replaceDtName = "", string replaceFldNames = "") => Rela_InDie(st, replaceDtName, replaceFldNames);
    /// <summary>After a committed save: the current id and name become the stored ones.</summary>
    internal void RefreshOriginValues() => __n517a53d11601961337305597();
    /// <summary>The control as an std element (the form ESStdFormControlRepo.OneFormConfig_Import reads).</summary>
    public string ToXml() => ConstructionVFldStdof();
    internal override void __n517a53d11601961337305597()
    {
        this.ExistsInDB = true;
        this.Id_0 = this.Id;
        this.Name_0 = this.Name;
    }

    private void ReplaceOldFldName(string SetDtName = "", string tmpChgDtFlds = "")
    {
        // With neither a new table name nor a rename list there is nothing to update.
        if (string.IsNullOrEmpty(SetDtName) && string.IsNullOrEmpty(tmpChgDtFlds))
            return;
        if (!string.IsNullOrEmpty(SetDtName)) //修改
        {
            this.Ds.ChangeDtName(SetDtName, tmpChgDtFlds);
        }
        if (!string.IsNullOrEmpty(tmpChgDtFlds))
        {
            bool b_Complete = false;
            // The order flag starts as done when there is no order field, so the loop can stop as
            // soon as the value field has been renamed.
            bool b_Complete1 = string.IsNullOrEmpty(this.OrderFldName);
            string strTableName = "", strFldName = "", strNewFldName = "";
            foreach (string s in tmpChgDtFlds.Split(','))
            {
                // The loop stops early only once both flags are set; otherwise it scans every
                // entry of the comma-separated list.
                if (b_Complete)
                {
                    if (b_Complete1)
                        break;
                }
                RulePubFunc.ParseChangdFldName(s, ref strTableName, ref strFldName, ref strNewFldName);
                // This compares against Ds.DtName after the ChangeDtName call above has run, so an
                // entry matches only if it names the table that Ds holds at this point.
                if (strTableName == this.Ds.DtName)
                {
                    if (this.VFldName == strFldName)
                    {
                        this.VFldName = strNewFldName;
                        b_Complete = true;
                    }
                    // This is not an else, so when the value field is also the order field, one
                    // matching entry renames both.
                    if (this.OrderFldName == strFldName)
                    {
                        this.OrderFldName = strNewFldName;
                        b_Complete1 = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// 设计时规则关系生成
    /// </summary>
    /// <param name="_RelaType"></param>
    internal void Rela_InDie(CESTypeConnState _RelaType, string SetDtName = "", string tmpChgDtFlds = "")
    {
        cRuleQry Rule_Qry = new cRuleQry();
        //构建规则
        Rule_Qry.RuleName = this.Name;
        Rule_Qry.RuleType = Enum_RuleType.eRuleQrySimple;
        Rule_Qry.Dts = this.Ds.DtName;
        Rule_Qry.FilterCond = this.Ds.DtFilter;
        Rule_Qry.IsDistinct = true;
        Rule_Qry.UseIsNull = this.Ds.UseIsNull;
        // The value field carries the sort order only when it is also the order field. For
        // example, VFldName and OrderFldName both "Name" give one sorted entry, while OrderFldName
        // "Seq" leaves entry 0 unsorted and adds entry 1 for Seq sorted by OrderType.
        CESEnum_OrdType OrderType1 = CESEnum_OrdType.eOrderByNone;
        if (this.VFldName == this.OrderFldName)
            OrderType1 = this.OrderType;
        Rule_Qry.FillManner.Add(0, this.VFldName, this.Ds.DtName + "." + this.VFldName
            , Enum_RuleFillOp.esFillOpSetVal, OrderType1, 1
            , false, CESEnum_BaseType.esBaseTypeString, 0);
        if (!string.IsNullOrEmpty(this.OrderFldName) && this.OrderFldName != this.VFldName)
        {
            Rule_Qry.FillManner.Add(1, this.OrderFldName, this.Ds.DtName + "." + this.OrderFldName
                , Enum_RuleFillOp.esFillOpSetVal, this.OrderType, 1
                , false, CESEnum_BaseType.esBaseTypeString, 0);
        }

        // The rename arguments reach GetSpec_ while the control's own names are still the old
        // ones, and they are updated only at the end.
        string strRul = Rule_Qry.GetSpec_(_RelaType, SetDtName, tmpChgDtFlds, false);
        // The exception is thrown before anything is assigned, so on failure the relation, ExpSpec
        // and field names keep their previous values.
        if (string.IsNullOrEmpty(strRul))
            throw new ESProgException(Rule_Qry.ErrDescription);
        //关系生成
        this._Rela = Rule_Qry.Rela;
        this.ExpSpec = strRul;
        this.ReplaceOldFldName(SetDtName, tmpChgDtFlds);
    }
    internal XmlElement ConstructionVFldStdof(XmlDocument xmlDoc)
    {
        XmlElement node = xmlDoc.CreateElement("std");
        // Enums are written as their integer values and booleans as "1" or "0"; a null
        // ClassFullName becomes an empty attribute.
        node.SetAttribute("StdType", ((int)(CESEnum_StdType.eFormControlSource)).ToString());
        node.SetAttribute("Name", this.Name);
        node.SetAttribute("otherCanDesign", this.OtherCanDesign ? "1" : "0");
        node.SetAttribute("DTName", this.Ds.DtName); //初始化数据表
        node.SetAttribute("dsType", this.Ds.DsType.ToString()); //数据源 (数据表或固定列表)
        node.SetAttribute("dtFilter", this.Ds.DtFilter);
        node.SetAttribute("vfldName", this.VFldName);
        node.SetAttribute("useIsNull", this.Ds.UseIsNull ? "1" : "0");
        node.SetAttribute("classFullName", this.ClassFullName == null ? "" : this.ClassFullName);
        node.SetAttribute("ControlType", ((int)this.ControlType).ToString());
        node.SetAttribute("MaxOfRow", this.MaxOfRow.ToString());
        // The value set is written only for fixed-list sources.
        if (this.Ds.DsType == CESEnum_StdDtSourceType.eComboDS_FixedList)
        {
            node.AppendChild(this.ValSet.ToXmlElement(xmlDoc));
        }
        return node;
    }

    internal string ConstructionVFldStdof()
    {
        // The document only creates the element; the element is never appended to it, and only its
        // OuterXml is returned.
        XmlDocument xmlDoc = new XmlDocument();
        XmlElement node = this.ConstructionVFldStdof(xmlDoc);
        return node.OuterXml;
    }
}

/// <summary>
/// A typed BOList of form controls with no members of its own.
/// </summary>
public class ESStdFormControls : BOList<ESStdFormControl>
{
}
