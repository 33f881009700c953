using System.Collections.Generic;

/// <summary>What the facade's rename of a data table or field (cESM.yl) does to the KPIs that read them.</summary>
public partial class MbKpiRepository
{
    /// <summary>
    /// Re-parses the KPIs of a comma list of ids with the table renamed replaceDtName and the fields
    /// replaceFldNames ("old:new" pairs), inside the caller's transaction; a failure is thrown.
    /// </summary>
    internal void ffx(string kpIds, string replaceDtName, string replaceFldNames)
    {
        foreach (int id in Pubfunc.ToIntArray(kpIds, ','))
        {
            MbKpi x = GetOne(id);
            if (x == null) ThrowError(ErrInfo);
            if (x.KPId == 0) continue;
            if (string.IsNullOrEmpty(x.GetSpec_(st, replaceDtName, replaceFldNames))) ThrowError(x.ErrInfo);
            ClearValues();
            Update(x);
        }
    }
}
