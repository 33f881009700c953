using System;
using ObraVan;

/// <summary>The additional-property settings of users or departments, keyed by name and id (ESAddPropSettingRepo.GetAll).</summary>
public class ESAddPropSettings : BOList<ESAddPropSetting>
{
    /// <summary>The setting stored in column realName ("[APF07]"), compared without case as the database names compare; null when none.</summary>
    public ESAddPropSetting FindByRealName(string realName) =>
        Find(s => string.Equals(s.RealName, realName, StringComparison.OrdinalIgnoreCase));
}
