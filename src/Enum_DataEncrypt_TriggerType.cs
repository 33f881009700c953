/// <summary>What asks for field data to be encrypted or decrypted.</summary>
public enum Enum_DataEncrypt_TriggerType
{
    NoChange = 0,
    ByCaseSave = 1,
    ByEncrypt = 2,
    ByDecrypt = 3,
    ByEncryptChange = 4,
    ByUpdRule = 5
}
