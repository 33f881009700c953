/// <summary>
/// The error correction level of a QR code (stored as a number in ES_2dBarcode), from the lowest
/// (L, about 7% of the code words may be restored) to the highest (H, about 30%).
/// </summary>
public enum CESEnum_ErrorCorrectionLevel
{
    L = 0,
    M = 1,
    Q = 2,
    H = 3
}
