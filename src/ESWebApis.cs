/*
 * Looks up a request field of a web API by API id, table name and field name. It returns the
 * field's ApiFId and passes its base type back through the ref parameter. Within an API whose id
 * matches, it checks request tables first, then headers, query params and path params, and returns
 * at the first name match.
 */
using ESCore;


public class ESWebApis : BOList<ESWebApi>
{
    //取得接口表单中字段的类型
    internal int GetFldApiFId(int apiid, string tabName, string fldName, ref CESEnum_BaseType baseType)
    {
        // The loop does not stop at the API with the matching id: if that API yields no field,
        // later entries with the same id are searched too.
        foreach (var api in this)
        {
            if (api.Id == apiid)
            {
                // Request tables are checked first, so a match here wins over a header or param
                // table with the same names.
                foreach (var tab in api.RequestTabs)
                {
                    if (tab.TabName == tabName)
                    {
                        foreach (var fld in tab.Flds)
                        {
                            if (fld.FldName == fldName)
                            {
                                baseType = fld.BaseType;
                                return  fld.ApiFId;
                            }
                        }
                    }
                }


                // Headers, query params and path params are each a single optional table, searched
                // only when present and named tabName.
                if (api.RequestHeaders != null)
                {
                    if (api.RequestHeaders.TabName == tabName)
                    {
                        foreach (var fld in api.RequestHeaders.Flds)
                        {
                            if (fld.FldName == fldName)
                            {
                                baseType = fld.BaseType;
                                return fld.ApiFId;
                            }
                        }
                    }
                }

                if (api.RequestQueryParams != null)
                {
                    if (api.RequestQueryParams.TabName == tabName)
                    {
                        foreach (var fld in api.RequestQueryParams.Flds)
                        {
                            if (fld.FldName == fldName)
                            {
                                baseType = fld.BaseType;
                                return fld.ApiFId;
                            }
                        }
                    }
                }


                if (api.PathParams != null)
                {
                    if (api.PathParams.TabName == tabName)
                    {
                        foreach (var fld in api.PathParams.Flds)
                        {
                            if (fld.FldName == fldName)
                            {
                                baseType = fld.BaseType;
                                return fld.ApiFId;
                            }
                        }
                    }
                }
            }
        }

        // 0 means no match, and baseType then keeps whatever value the caller passed in.
        return 0;
    }

}
