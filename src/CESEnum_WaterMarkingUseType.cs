/// <summary>Which watermark a template or mobile function uses (WaterMarkingUseType): none, the system one (RtId empty) or its own.</summary>
public enum CESEnum_WaterMarkingUseType
{
    none = 0,
    system = 1,
    custom = 2
}
