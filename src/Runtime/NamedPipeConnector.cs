/*
 * Connects to a named pipe as an asynchronous two-way client and returns the pipe itself as the
 * RPC stream; disposing closes the pipe.
 */
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace ALBELOR.RPC.Runtime;

public readonly struct NamedPipeConnector(string server, string name) : IRpcConnector
{
	private readonly NamedPipeClientStream PipeStream = new(server, name, PipeDirection.InOut, PipeOptions.Asynchronous);

	public async Task<Stream> Connect()
	{
		await PipeStream.ConnectAsync();
		return PipeStream;
	}

	public void Dispose()
	{
		PipeStream.Dispose();
	}
}
