/// <summary>The file format of a Word template and of the documents made from it (ES_TmpWord.FileFormat).</summary>
public enum CESEnum_fileFormatWord
{
    docx = 0
}
