/// <summary>Which column a tree standard sorts on (ES_StdTree.OrdBy): the code (class) field or the shown field.</summary>
public enum CESEnum_TreeOrderBy
{
    classFld = 0,
    ShowFld = 1
}
