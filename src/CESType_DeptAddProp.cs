/*
 * Pairs a department id with a hashtable of keyed values.
 */
using System.Collections;

/// <summary>
/// 部门附加属性
/// </summary>
public class CESType_DeptAddProp
{
    public int DeptId;
    public Hashtable List = new Hashtable();
}
