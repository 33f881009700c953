/// <summary>
/// The expressions of templates that a rename of a data table or field touches (cESM.yx, yz):
/// the custom read scopes of their rights (ES_Acl) and their lock, delete-lock and hide
/// expressions, compiled again with the new names inside the facade's transaction.
/// </summary>
internal class ESCustomQryRepo : ESTmpBase
{
    /// <summary>The custom read scopes of a comma list of rights (AuthId), the table renamed b and the fields c ("old:new" pairs).</summary>
    internal void cvz(string authIds, string b, string c) => RefreshAclExpSpec(authIds, b, c);

    /// <summary>The lock, delete-lock and hide expressions of a comma list of templates (RtId), renamed as in cvz.</summary>
    internal void cwa(string rtIds, string b, string c) => RefreshFormStateExpSpec(rtIds, b, c);
}
