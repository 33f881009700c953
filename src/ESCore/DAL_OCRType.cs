namespace ESCore
{
    /// <summary>
    /// Data access of the OCR types of OCR standards; it joins the connection and transaction of
    /// the OCR standard repository.
    /// </summary>
    public class DAL_OCRType : BaseDBOperator
    {
    }
}
