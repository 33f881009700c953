/// <summary>How a joint (countersign) link counts its arrivals (ES_WfLink.JointType): 0 waits for all of them, any other value for JointNum of them (see JointNumType).</summary>
public enum CESEnum_wfJointType
{
}
