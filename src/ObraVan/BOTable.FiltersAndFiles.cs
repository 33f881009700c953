using System;

namespace ObraVan
{
    public partial class BOFld
    {
        /// <summary>Drops the filter condition set on this field; the conditions on other fields stay.</summary>
        public void ClearFilter() => Table.ClearFilter(FldName);
    }

    public partial class BOTable
    {
        /// <summary>The directory the files of the table's file (blob) fields are read from and written to (FileDir).</summary>
        public string m_srcFilePath { get => FileDir; set => FileDir = value; }

        /// <summary>All matching rows, reading the columns flds (all when empty) in the order orderFlds (MbRangeItemRepository.GetAll).</summary>
        public bool GetList(string flds, string orderFlds) => GetList(false, flds, orderFlds);

        /// <summary>Drops the condition on fld only.</summary>
        public void ClearFilter(string fld) => m_filter.RemoveAll(c => c.Fld.Equals(fld, StringComparison.OrdinalIgnoreCase));
    }
}
