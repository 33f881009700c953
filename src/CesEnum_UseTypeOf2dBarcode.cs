/// <summary>How a field uses a 2-D barcode standard (ES_RTF_STD.UseTypeOf2dBarcode), kept as the number stored; none: not at all.</summary>
public enum CesEnum_UseTypeOf2dBarcode
{
    none = 0
}
