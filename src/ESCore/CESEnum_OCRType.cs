namespace ESCore
{
    /// <summary>
    /// The kind of document an OCR standard reads (the number stored in its OcrType column).
    /// </summary>
    public enum CESEnum_OCRType
    {
    }
}
