using System.Collections.Generic;

/// <summary>
/// An ordered list of list/tree fields (the grade fields of a multi-field tree), read by position.
/// </summary>
public class ListFlds : List<CESType_ListFld>
{
}
