/// <summary>Layouts of template tables (ES_Rtts.Style) the designer list asks for.</summary>
public enum enumTmpStyle
{
    simple = CESEnum_TabStyle.simple
}
