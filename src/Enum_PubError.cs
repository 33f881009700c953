/// <summary>Messages of the template class tree (their names are the message keys; numbered from 1, as 0 means no error).</summary>
public enum Enum_PubError
{
    TmpClassHaveSubItems = 1,
    DupSameClassName,
    DelTmpClassErr,
    NoUpdTmpClassPermission,
    NoOperateTmpClassPermission,
    AddTmpClass,
    UpdTmpClass,
    DelTmpClass,
    UpdTmpClassOnDrag
}
