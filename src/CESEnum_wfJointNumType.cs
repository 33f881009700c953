/// <summary>Whether a joint link's JointNum counts arrivals (0) or is a percentage of them (ES_WfLink.JointNumType).</summary>
public enum CESEnum_wfJointNumType
{
}
