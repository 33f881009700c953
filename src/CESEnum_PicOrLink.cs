/// <summary>A picture or a link (attachment) of a case; the facade maps a field's base type to 1 for a picture and 2 for a link.</summary>
public enum CESEnum_PicOrLink
{
    none = 0,
    ePic = 1,
    pic = ePic,
    eLink = 2,
    link = eLink
}
