namespace ESCore
{
    /// <summary>
    /// Data access of the result parts of OCR standards (ES_OCRParts); it joins the connection and
    /// transaction of the OCR standard repository.
    /// </summary>
    public class DAL_OCRPart : BaseDBOperator
    {
    }
}
