/// <summary>The kind of SMS modem in ES_SMSModem.ModemType (stored as its number).</summary>
public enum CESEnum_ModemType
{
    isGSM
}
