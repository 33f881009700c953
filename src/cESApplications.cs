using System.Runtime.Serialization.Json;
using ObraVan;
using Newtonsoft.Json;

    /// <summary>
    /// 应用列表对象集合
    /// </summary>
    public class cESApplications : BOList<cESApplication>
    {
    }
