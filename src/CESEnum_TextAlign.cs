/// <summary>Alignment of a function-map node's text.</summary>
public enum CESEnum_TextAlign
{
    alignLeft = 0
}
