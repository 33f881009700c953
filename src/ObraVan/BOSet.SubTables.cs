using System;
using System.Collections.Generic;
using System.Linq;

namespace ObraVan
{
    public abstract partial class BOSet
    {
        // The data types as the repositories name them bare in AddFldInSub (cRepCaseRepo).
        protected const ESDataTypes eChar = ESDataTypes.eChar, eInteger = ESDataTypes.eInteger, eDateTime = ESDataTypes.eDateTime, eBlob = ESDataTypes.eBlob;

        /// <summary>How a sub table is read: GetIt when it is read together with the main rows (AddSubTable's autoLoad).</summary>
        protected class SubTableProp
        {
            public bool GetIt;
        }

        /// <summary>The sub tables by name (any case).</summary>
        protected Dictionary<string, BOTable> kp => m_subs.ToDictionary(s => s.Table.TableName, s => s.Table, StringComparer.OrdinalIgnoreCase);

        /// <summary>The properties of the sub tables by name (any case).</summary>
        protected Dictionary<string, SubTableProp> m_hSubTableProp =>
            m_subs.ToDictionary(s => s.Table.TableName, s => new SubTableProp { GetIt = s.AutoLoad }, StringComparer.OrdinalIgnoreCase);
    }
}
