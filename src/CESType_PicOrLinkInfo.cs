/// <summary>
/// A picture (iType 1) or link (iType 2) to store for a record: the file (sourcePath, fileName,
/// fileType), where it belongs (rcId, rtId, the field rtfId with its table tbName, the column name,
/// the sheet sh and cell r, c), its number no, whether it is new (isNew), the link's display text,
/// what it is used for, and the fields of the template (rtfs) its file properties are bound to.
/// </summary>
public class CESType_PicOrLinkInfo
{
    public int iType;
    public string rcId = "";
    public string rtId = "";
    public string tbName = "";
    public string name = "";
    public int rtfId;
    public ESRtFields rtfs;
    public string no = "";
    public int isNew;
    public string fileType = "";
    public string fileName = "";
    public string sourcePath = "";
    public string display = "";
    public int sh;
    public int r;
    public int c;
    public CESEnum_CasePicUseFor useFor = CESEnum_CasePicUseFor.caseForm;
}
