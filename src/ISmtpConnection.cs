/*
 * Its one method takes a host and port and returns an SmtpStream.
 */
using System.Net.Sockets;

public interface ISmtpConnection
{
	SmtpStream Connect(string host, int port);
}
