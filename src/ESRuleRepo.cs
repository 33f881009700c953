using System;
using ObraVan;

/// <summary>
/// The references rules hold on data tables, read from ES_DataRef: whether objects are still in
/// use (before a table is dropped) and which rules refer to them (whose cases are removed with
/// the table).
/// </summary>
internal class ESRuleRepo : ESDataRef
{
    /// <summary>True when none of the objects (comma list of ids) is referenced; false with the error set on a failed read.</summary>
    public bool GetAllInDerivedFormat(Enum_DataRef_ObjType objType, string objIds, bool isRefInTableForm, bool excludeMenu)
    {
        try
        {
            return CheckNoRef(objType, objIds, isRefInTableForm, excludeMenu);
        }
        catch (Exception e)
        {
            SetErr(e);
            return false;
        }
    }

    /// <summary>
    /// The rules whose references of refType name the given objects, one entry per RuleId (the
    /// RefId of the link). The four lists are matched as ESDataRef.GetRefList_ matches them: the
    /// first as data tables, the second as data fields, the third as templates, the fourth as
    /// template fields. Null with the error set on a failed read.
    /// </summary>
    public ESRuleRefs GetRefs(Enum_DataRef_RefType refType, string dataTables, string dataFields, string rtts, string rtfs)
    {
        if (GetRefList_(refType, dataTables, dataFields, rtts, rtfs) == null)
            return null;
        var refs = new ESRuleRefs();
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            string ruleId = MainTable.GetFldValue<string>("RefId", i);
            if (!refs.ContainsKey(ruleId))
                refs.Add(ruleId, new ESRuleRef { RuleId = ruleId });
        }
        return refs;
    }
}
