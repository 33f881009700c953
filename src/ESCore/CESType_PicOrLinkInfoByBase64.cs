namespace ESCore
{
    /// <summary>
    /// A picture (iType 1) or link (iType 2) handed over as base64 data for the record whose field
    /// rtfName (id rtfId, sheet sh) holds the number no; fileName is its file name, and isMulti
    /// marks a zip archive that stands for several files.
    /// </summary>
    public class CESType_PicOrLinkInfoByBase64
    {
        public int iType;
        public string base64 = "";
        public string fileName = "";
        public bool isMulti;
        public string no = "";
        public int rtfId;
        public string rtfName = "";
        public int sh;
    }
}
