using System;
using System.Text;

namespace ALBELOR.RPC.Runtime;

/// <summary>
/// this is the ad-hoc minimal BiDirectional JsonRpc connection protocol
/// the client connects via a GET with the protocol specified, the server responds with its protocol, performs switching and talks actual rpc then
/// </summary>
public static class HttpConnectorProtocol
{
	public const string ProtocolName = "albelor-rpc";
	public const string CRLF = "\r\n";
	public const string EndOfHeader = CRLF + CRLF;

	/// <summary>
	/// The header must end with CRLFCRLF so the server can detect where it ends.
	/// </summary>
	public static byte[] GetClientRequestForUri(Uri uri) => GetHeaderBytes(
		"GET " + uri.PathAndQuery + " HTTP/1.1" + CRLF +
		"Host: " + uri.Host + CRLF +
		"Connection: upgrade" + CRLF +
		"Upgrade: " + ProtocolName + EndOfHeader
	);

	public static byte[] GetHeaderBytes(string header)
	{
		return Encoding.ASCII.GetBytes(header);
	}

	/// <summary>
	/// The client only checks the "HTTP/1.1 101 " prefix and the blank line, not the header fields.
	/// </summary>
	public static byte[] SimpleServerResponse = GetHeaderBytes(
		"HTTP/1.1 101 Switching Protocols" + CRLF +
		"Upgrade: " + ProtocolName + CRLF +
		"Connection: Upgrade" + CRLF +
		CRLF
	);
}
