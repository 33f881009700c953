/// <summary>Column names of a template picture (ES_TmpPic).</summary>
public static class EnumTmpPictureInfo
{
    /// <summary>
    /// Each constant holds exactly its own name as text, so code refers to a picture column by the
    /// same word the ES_TmpPic table uses.
    /// </summary>
    public const string PicNo = "PicNo";
    public const string FileType = "FileType";
    public const string Img = "Img";
    public const string H = "H";
    public const string W = "W";
    public const string L = "L";
    public const string T = "T";
    public const string Sh = "Sh";
    public const string R = "R";
    public const string C = "C";
    public const string IsNew = "IsNew";
    public const string UseType = "UseType";
    public const string IsMove = "IsMove";
}
