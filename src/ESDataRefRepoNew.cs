/// <summary>The references (ES_DataRef) of form-control standards (ESStdFormControlRepo).</summary>
internal class ESDataRefRepoNew : ESDataRef
{
    /// <summary>Drops the references that parts of definition refId registered under it (MainRefId = refId); they are made again from its spec.</summary>
    public bool delRefByFromModule(Enum_DataRef_RefType refType, string refId) => SetDataRef_(refType, "", "", "", "", "", refId);
}
