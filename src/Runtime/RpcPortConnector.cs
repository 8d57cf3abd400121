/*
 * Opens a plain TCP connection to a host and port and hands back the network stream for RPC;
 * disposing closes both the socket and the client.
 */
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ALBELOR.RPC.Runtime;

public readonly struct RpcPortConnector(string host, int port) : IRpcConnector
{
	private readonly string Host = host;
	private readonly int Port = port;
	private readonly TcpClient TcpClient = new();

	public async Task<Stream> Connect()
	{
		await TcpClient.ConnectAsync(Host, Port);
		return TcpClient.GetStream();
	}

	public void Dispose()
	{
		TcpClient.Client.Close();
		TcpClient.Close();
	}
}
