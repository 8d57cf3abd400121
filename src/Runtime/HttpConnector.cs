using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ALBELOR.RPC.Runtime;

/// <summary>
/// Performs a one-shot HTTP upgrade handshake and then hands the raw, or TLS-wrapped, stream to the
/// RPC layer.
/// </summary>
public readonly struct HttpConnector(Uri uri) : IRpcConnector
{
	private readonly Uri Uri = uri;
	private readonly TcpClient TcpClient = new();

	public static async Task SendSimpleServerResponse(Stream stream)
	{
		await stream.WriteAsync(HttpConnectorProtocol.SimpleServerResponse);
	}

	public async Task<Stream> Connect()
	{
		await TcpClient.ConnectAsync(Uri.Host, Uri.Port);
		var stream = (Stream)TcpClient.GetStream();

		if (Uri.Scheme == Uri.UriSchemeHttps)
		{
			var sslStream = new SslStream(stream);
			await sslStream.AuthenticateAsClientAsync(Uri.Host);
			stream = sslStream;
		}

		await stream.WriteAsync(HttpConnectorProtocol.GetClientRequestForUri(Uri));

		// The whole response header must fit in 1024 bytes, and it is read one byte at a time so
		// that nothing past the blank line is taken from the RPC stream.
		var buffer = new byte[1024];
		int offset = 0;
		string header = null;

		while (true)
		{
			if (offset >= buffer.Length) throw new Exception($"no valid response for http rpc connector with {buffer.Length} buffer {header}");
			var read = await stream.ReadAsync(buffer, offset, 1);
			if (read < 1) throw new Exception($"cannot read response header for rpc connector offset {offset}");
			offset += read;
			header = Encoding.ASCII.GetString(buffer, 0, offset);
			// The header is re-decoded from the start on each read.
			if (header.EndsWith(HttpConnectorProtocol.EndOfHeader))
			{
				// Any status other than 101 is only traced and the stream is still returned, so
				// failure shows up later in the RPC layer.
				if (header.StartsWith("HTTP/1.1 101 ")) break;
				System.Diagnostics.Trace.WriteLine("bogus rpc http result: " + header);
				break;
			}
			System.Diagnostics.Trace.WriteLine($"read next chunk at {offset} of header: {header}");
		}

		return stream;
	}

	public void Dispose()
	{
		TcpClient.Client.Close();
		TcpClient.Close();
	}
}
