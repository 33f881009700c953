/*
 * Builds an ESCaxWriterClassRepo for the four CaxWriter class types and connects it with the given
 * state before returning it; other types raise ArgumentException.
 */
using System;
using ObraVan;

public sealed class cBOClassRepoFacotry
{  
    public static IcBOClassRepo Create(ESClassType classType, CESTypeConnState st)
    {
        if (classType == ESClassType.CaxWriterCAD || classType == ESClassType.CaxWriterProe || classType == ESClassType.CaxWriterSolidWorks || classType == ESClassType.CaxWriter)
        {
            ESCaxWriterClassRepo repo = new ESCaxWriterClassRepo();
            repo.Connect(st);
            return repo;
        }
        throw new ArgumentException();
    }
}
