/// <summary>Comparison of a condition kept in a standard's XML (attribute "op").</summary>
public enum CESEnum_CompOp
{
    opEqual = 0,
    opNotEqual = 1,
    opGT = 2,
    opGE = 3,
    opLT = 4,
    opLE = 5,
    opLike = 6,
    opBetween = 7,
    opNull = 8,
    opNotNull = 9
}
