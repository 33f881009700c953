/*
 * The enum has three members numbered 0 to 2, so the default value is None.
 */
using System.Net.Security;

public enum SecureSocketOptions
{
	None,
	SslOnConnect,
	StartTls
}
