/*
 * Models a dropdown standard: a source table (Ds), a display field, an optional order field, and a
 * value set that matters only when the source is table-to-table. SetStd turns these into a simple
 * query rule. It stores the rule's spec string in ExpSpec and its relation in Rela, then applies
 * table and field renames to the standard's own names. ToXml writes the standard as one std
 * element, and the string overloads return that element's markup. ESStdDropdowns is the list type
 * for these standards.
 */
using System;
using System.Xml;
using ObraVan;

namespace ESCore
{
    public class ESStdDropdown : StdBase
    {
        /// <summary>
        /// 标准显示的字段编号
        /// </summary>
        public int VFldId = 0;
        public string VFldName = "";

        public int OrderFldId = 0;
        public string OrderFldName = "";
        public CESEnum_OrdType OrderType = CESEnum_OrdType.eOrderByNone;

        /// <summary>
        /// 空表示标引表是主要标引表（example ’标引表名1’ 或 ’标引表名1,标引表名2’）
        /// </summary>
        private string expSpec;
        /// <summary>
        /// Holds the spec string that SetStd gets from cRuleQry.GetSpec_; SetStd assigns it only
        /// when that string is not empty.
        /// </summary>
        public string ExpSpec{
            get { return expSpec; }
            set { expSpec = value; }
        }
        /// <summary>
        /// 标准的来源表
        /// </summary>
        private CESType_StdDt dt = new CESType_StdDt();
        /// <summary>
        /// Read-only reference; SetStd, the DtName property and the rename methods read and change
        /// its fields in place.
        /// </summary>
        public CESType_StdDt Ds
        {
            get { return this.dt; }
        }
        /// <summary>
        /// 如果来源表是表对应表，这里保存表对应表编号
        /// </summary>
        private ESStdValSet valSet = new ESStdValSet();
        public ESStdValSet ValSet
        {
            get { return this.valSet; }
        }

        /// <summary>
        /// 引用的字段信息，预览用
        /// </summary>
        private ESType_RuleRelation rela = new ESType_RuleRelation();
        /// <summary>
        /// SetStd replaces this with the query rule's relation on each successful call; gvu returns
        /// the same object.
        /// </summary>
        internal ESType_RuleRelation Rela{
            get { return this.rela; }
        }
        /// <summary>The relation of the standard's query (Rela), as the repository reads it.</summary>
        internal ESType_RuleRelation gvu => Rela;
        /// <summary>The dropdown as an std element (the form ESStdDropdownRepo.Imp reads).</summary>
        public string ToXml() => ToXmlString();
        public string ToXml_Std() => ToXmlString();
        internal string dhs() => ToXmlString();

        /// <summary>Rebuilds the query of a standard drawn from a table (SetStd), with the renames given.</summary>
        internal void refreshSpec_SetSys(CESTypeConnState connSt, string outName = "", string newName = "") => SetStd(connSt, outName, newName);

        /// <summary>After a committed save the standard is the stored one.</summary>
        internal void NotifyDispChanged_() => MarkSaved();

        /// <summary>
        /// 来源表名称
        /// </summary>
        public string DtName
        {
            get { return Ds.DtName; }
            set { Ds.DtName = value; }
        }

        /// <summary>
        /// Marks the object as stored and copies Id and Name into Id_0 and Name_0, the same state
        /// FillModelByRs gives records loaded from the database.
        /// </summary>
        internal override void __n517a53d11601961337305597()
        {
            ExistsInDB = true;
            Id_0 = Id;
            Name_0 = Name;
        }

        /// <summary>
        /// 更新字段名称，重名时用
        /// </summary>
        /// <param name="outName"></param>
        /// <param name="newName"></param>
        private void correctDsAndFldName(string outName = "", string newName = "")
        {
            if (string.IsNullOrEmpty(outName) && string.IsNullOrEmpty(newName))
                return;
            // The table rename runs first, so the field renames below compare against the new
            // DtName. For example, with "T1:T2", field entries naming T2 are applied and entries
            // still naming T1 are skipped.
            if (!string.IsNullOrEmpty(outName))
                Ds.correctDsItemName(outName, newName);
            if (!string.IsNullOrEmpty(newName))
            {
                bool allcorrect = false;
                // With no order field there is nothing to rename for it, so only the display field
                // has to match before the loop can stop.
                bool ordCorrect = string.IsNullOrEmpty(OrderFldName);
                string dtName = "", oldName = "", expr = "";

                string[] arrayfldMaps = newName.Split(',');
                // RulePubFunc.ParseChangdFldName splits each comma-separated entry into a table,
                // an old field name and a new name (expr); entries for other tables are skipped.
                for (int i = 0; i < arrayfldMaps.Length; i++) //字段映射：c1,c2
                {
                    // Stops before parsing the next entry once the display field is renamed and
                    // the order field is renamed or absent.
                    if (allcorrect == true)
                    {
                        if (ordCorrect == true)
                            return;
                    }

                    RulePubFunc.ParseChangdFldName(arrayfldMaps[i], ref dtName, ref oldName, ref expr);
                    if (dtName != Ds.DtName)
                        continue;

                    if (VFldName == oldName)
                    {
                        VFldName = expr;
                        allcorrect = true; /*对应字段名是否改变*/
                    }

                    if (OrderFldName == oldName)
                    {
                        OrderFldName = expr;
                        ordCorrect = true; /*标准排序字段是否改变*/
                    }
                }
            }
        }

        /// <summary>
        /// 设置标准（其字段关联标引表的情况）
        /// </summary>
        internal void SetStd(CESTypeConnState connSt, string outName = "", string newName = "")
        {
            // Builds the query from the names as they are before the rename and passes the renames
            // to GetSpec_. The standard's own names are corrected only at the end, after a spec
            // was produced.
            cRuleQry qryRule = new cRuleQry();
            qryRule.RuleName = this.Name;
            qryRule.RuleType = Enum_RuleType.eRuleQrySimple;

            //取出标准数据源，过滤条件
            qryRule.Dts = this.Ds.DtName;
            qryRule.FilterCond = this.Ds.DtFilter;

            qryRule.IsDistinct = true; /*此处为true，是用来空间试探时记录是否有足够的空间。*/
            qryRule.UseIsNull = this.Ds.UseIsNull;

            CESEnum_OrdType ordType = CESEnum_OrdType.eOrderByNone;
            // The order type goes on the display column only when that column is also the order
            // field; otherwise the display column is unsorted and the order field gets its own
            // column.
            if (VFldName == OrderFldName)
            {
                ordType = this.OrderType;
            }
            //显示字段
            qryRule.FillManner.Add(0, VFldName,
                                                Ds.DtName + "." + VFldName,
                                                Enum_RuleFillOp.esFillOpSetVal,
                                                ordType, 1, false, CESEnum_BaseType.esBaseTypeString);

            //排序字段
            if (!string.IsNullOrEmpty(OrderFldName) && OrderFldName != VFldName)
            {
                // Example: VFldName "Name" and OrderFldName "Code" on table T give column 0 T.Name
                // with no ordering and column 1 T.Code with OrderType. With OrderFldName "Name",
                // only column 0 exists, and it carries OrderType.
                qryRule.FillManner.Add(1, OrderFldName,
                                                    Ds.DtName + "." + OrderFldName,
                                                    Enum_RuleFillOp.esFillOpSetVal,
                                                    OrderType, 1, false, CESEnum_BaseType.esBaseTypeString);
            }

            string expr = qryRule.GetSpec_(connSt, outName, newName);
            // An empty spec means failure: the exception carries the query's error text, and Rela,
            // ExpSpec and the names keep their previous values.
            if (string.IsNullOrEmpty(expr))
            {
                throw new ESProgException(qryRule.ErrDescription);
            }

            this.rela = qryRule.Rela;
            this.ExpSpec = expr;
            correctDsAndFldName(outName, newName); 
        }

        /// <summary>
        /// StdType is always the dropdown value, flags become "1" or "0" and enums their integer
        /// value; the value set is nested only for DsType 0, the table-to-table source.
        /// </summary>
        internal XmlElement ToXml(XmlDocument doc)
        {
            XmlElement stdEle = doc.CreateElement("std");
            stdEle.SetAttribute("StdType", ((int)Enum_StdType.esStdDrpDwn).ToString());
            stdEle.SetAttribute("Name", Name);
            stdEle.SetAttribute("otherCanDesign", OtherCanDesign ? "1" : "0");
            stdEle.SetAttribute("BuiltIn", this.BuiltIn ? "1" : "0");
            stdEle.SetAttribute("BuiltInId", this.BuiltInId.ToString());

            stdEle.SetAttribute("DTName", Ds.DtName);
            stdEle.SetAttribute("dsType", Ds.DsType.ToString());
            stdEle.SetAttribute("dtFilter", Ds.DtFilter);

            stdEle.SetAttribute("vfldName", this.VFldName);
            //绑定数据排序方式
            stdEle.SetAttribute("ordFldName", this.OrderFldName);
            stdEle.SetAttribute("ordType", ((int)this.OrderType).ToString());
            stdEle.SetAttribute("useIsNull", Ds.UseIsNull ? "1" : "0");
            stdEle.SetAttribute("classFullName", ClassFullName );
            if (Ds.DsType == 0) //表对应表
            {
                stdEle.AppendChild(ValSet.ToXml(doc));
            }
            return stdEle;
        }
        internal string ToXmlString()
        {
            // The XmlDocument exists only to own the element; ToXml(), ToXml_Std and dhs all
            // return this string.
            XmlDocument doc = new XmlDocument();
            XmlElement stdEle = ToXml(doc);
            return stdEle.OuterXml;
        }
    }
    public class ESStdDropdowns : BOList<ESStdDropdown>
    {
        public ESStdDropdowns() : base() { }
    }
}
