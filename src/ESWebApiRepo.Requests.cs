using System.Collections.Generic;
using ObraVan;

public partial class ESWebApiRepo
{
    /// <summary>Makes the API's request tables in the local database dba, where a rule puts what is sent (see _CreateWebApiDesignerAcls).</summary>
    internal void dat(ESWebApi api, IDBAccessor dba) => _CreateWebApiDesignerAcls(api, dba);

    /// <summary>Builds the request of the rows kk of the local request tables: url, body and headers (see _RequestDataForScan).</summary>
    internal bool daq(string kk, ESWebApi api, IDBAccessor dba, ref string url, ref string body, ref Dictionary<string, string> headers)
        => _RequestDataForScan(kk, api, dba, ref url, ref body, ref headers);

    /// <summary>Calls the API, logs the call and keeps the answer of a data source for record rcId (see _Call).</summary>
    internal bool dar(string url, string body, Dictionary<string, string> headers, ESWebApi api, string rcId)
        => _Call(url, body, headers, api, rcId);
}
