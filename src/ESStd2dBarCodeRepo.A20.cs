public partial class ESStd2dBarCodeRepo
{
    /// <summary>Imports a barcode standard from an std element (logo under the folder otherPath) unless one named stdName exists; returns its id (newOneFromOther).</summary>
    internal int deu(System.Xml.XmlElement eStd, string otherPath, string stdName) => newOneFromOther(eStd, otherPath, stdName);

    /// <summary>The standards with the ids in the comma list ids, with their parts, keyed by id too (GetByIdstr).</summary>
    public ESStd2dBarCodes GetAll(string ids) => GetByIdstr(ids);
}
