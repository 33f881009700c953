/*
 * Builds an ESCaxWriterClass for any of the four CaxWriter class types and sets the requested type
 * on it; any other type raises ArgumentException.
 */
using System;
using ObraVan;

public sealed class cBOClassFactory
{
    public static cBOClass Create(ESClassType classType)
    {
        if (classType == ESClassType.CaxWriterCAD || classType == ESClassType.CaxWriterProe || classType == ESClassType.CaxWriterSolidWorks || classType == ESClassType.CaxWriter)
        {
            ESCaxWriterClass item = new ESCaxWriterClass();
            item.ClassType = classType;
            return item;
        }
        throw new ArgumentException();
    }
}
