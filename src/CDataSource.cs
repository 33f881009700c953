using ObraVan;
using System.Xml.Serialization;
using Newtonsoft.Json;
using JsonDotNet = Newtonsoft.Json; //W parser里有Json，必须定义命名空间

/// <summary>
/// 接口类型数据 
/// </summary>
public class CESType_DDTable
{
    /// <summary>
    ///  表或视图的名字
    /// </summary>
    public string Name = "";
    /// <summary>
    /// 表或视图 BASE TABLE, VIEW
    /// </summary>
    public string type = "";
    /// <summary>
    /// Schema and catalog of the object. They default to empty when the source does not supply
    /// them.
    /// </summary>
    public string schem = "";
    public string catalog = "";
}

/// <summary>
/// 接口类型数据 
/// </summary>
public class DDTables : BOList<CESType_DDTable>
{
    /// <summary>
    /// 添加
    /// </summary>
    public void Add(string name, string objType, string schem="", string catalog="")
    {
        // Wraps the values in a new entry and appends it. No duplicate check is made.
        var v = new CESType_DDTable();
        v.Name = name;
        v.type = objType;
        v.schem = schem;
        v.catalog = catalog;

        base.Add(v);
    }
}

/// <summary>
/// 列BO  
/// </summary>
public class DDColumns:BOList<CESType_DDColumn>
{
}
