/// <summary>Kind of control a form-control standard shows (ES_StdFormControl.ControlType).</summary>
public enum CESEnum_StdFormControlType
{
    ecesCombo = 0
}
