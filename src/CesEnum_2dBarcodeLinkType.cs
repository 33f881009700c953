/// <summary>
/// What a 2D barcode standard links to (ES_RTF_STD.LinkType). None: no linked template; OuterLink:
/// a web address of the linked template's form; the code's other branch (value 1) opens the form
/// in the client (esapp://fill).
/// </summary>
public enum CesEnum_2dBarcodeLinkType
{
    None = 0,
    OuterLink = 2
}
