/// <summary>What clicking a function-map node does (ES_MapNode.op), kept as the stored number.</summary>
public enum CESEnum_NodeOpType
{
}
