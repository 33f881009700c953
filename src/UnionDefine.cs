using System.Collections.Generic;

/// <summary>
/// The definition of a view that unites data tables or views (stored as JSON in
/// ES_ViewTable.DefineData): the tables in order and whether duplicate rows are kept.
/// Each table gives the view's fields by their names.
/// </summary>
public class UnionDefine
{
    public List<string> Tables = new List<string>();
    public bool UnionAll;
}
