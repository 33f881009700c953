/// <summary>How a function map's background image is laid out (ES_FuncMap.BGImgLayout), numbered as image layouts are.</summary>
public enum CESEnum_BGImgLayout
{
    Tile = 1
}
