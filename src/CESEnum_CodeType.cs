/// <summary>
/// The symbology of a 2-D barcode standard (stored as a number in ES_2dBarcode.CodeType): a QR
/// code (0, the default); the barcode helper draws any other value as a linear barcode.
/// </summary>
public enum CESEnum_CodeType
{
    kQRCode = 0
}
