/// <summary>
/// ESDept集合
/// </summary>
public class ESDepts : BOList<ESDept>
{
}
