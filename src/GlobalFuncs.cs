/// <summary>Helpers the facade's user import uses.</summary>
public static class GlobalFuncs
{
    /// <summary>The names of the department and the departments above it, from the top, joined by "-" (as ES_p_AdjustDeptPath builds ES_Dept.FullName).</summary>
    public static string f_getDeptFullName(IDBAccessor dba, ESHomeRepo homeRepo, int deptId, ESDepts depts)
    {
        string name = "";
        var seen = new System.Collections.Generic.HashSet<int>();
        while (deptId != 0 && depts.ContainsId(deptId) && seen.Add(deptId))
        {
            ESDept d = depts.ItemById(deptId);
            name = name == "" ? d.Name : d.Name + "-" + name;
            deptId = d.SuperId == d.Id ? 0 : d.SuperId;
        }
        return name;
    }
}
