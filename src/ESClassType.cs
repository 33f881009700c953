/// <summary>
/// The kind of a class tree (ES_CaxWriterClass.ClassType): the CAX writer rules' folders, one tree
/// per writer. Stored as its number.
/// </summary>
public enum ESClassType
{
    CaxWriter = 1,
    CaxWriterCAD = 2,
    CaxWriterProe = 3,
    CaxWriterSolidWorks = 4
}
