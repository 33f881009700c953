/*
 * Produces the SuperFullName display text for a CAx writer class: a root class (SuperId 0) of the
 * CAD, Pro/Engineer or SolidWorks writer type gets just that writer's label, a nested class of
 * those types gets the label followed by the stored parent name, and any other type returns the
 * stored value unchanged.
 */
using ObraVan;

public class ESCaxWriterClass : cBOClass
{
    private string _superFullName;
    public override string SuperFullName
    {
        get {
            if (base.SuperId == 0 && base.ClassType == ESClassType.CaxWriterCAD)
                return "AutoCad Writer";
            else if (base.SuperId == 0 && base.ClassType == ESClassType.CaxWriterProe)
                return "Pro/Engineer Writer";
            else if (base.SuperId == 0 && base.ClassType == ESClassType.CaxWriterSolidWorks)
                return "SolidWorks Writer";
            if (base.ClassType == ESClassType.CaxWriterCAD)
                return "AutoCad Writer," + this._superFullName;
            else if (base.ClassType == ESClassType.CaxWriterProe)
                return "Pro/Engineer Writer," + this._superFullName;
            else if (base.ClassType == ESClassType.CaxWriterSolidWorks)
                return "SolidWorks Writer" + this._superFullName;
            return this._superFullName;
        }
        set { this._superFullName = value; }
    }
}
