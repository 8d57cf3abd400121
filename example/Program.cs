/*
 * Runs a self-contained demo in which a background task acts as the server on a loopback TCP port,
 * and a GreeterClient connects to it through an HTTP upgrade and calls GreetAsync once for each
 * command-line name. The server task answers the upgrade request before it builds its Endpoint,
 * and it registers Greeter before StartListening. The caller waits in EnsureRunningAsync until
 * OnConnectAsync has attached the IGreeter proxy.
 */
using ALBELOR.RPC;
using ALBELOR.RPC.Runtime;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

if (args.Length == 0)
{
	Console.WriteLine("Give one or more names: dotnet run --project example -- NAME...");
	return;
}

// The server's part: accept one connection, answer its upgrade request, then serve IGreeter on it.
var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start();
// Port 0 lets the OS choose a free port, so the real port is read back and handed to the client.
var port = ((IPEndPoint)listener.LocalEndpoint).Port;
_ = Task.Run(async () =>
{
	var stream = (await listener.AcceptTcpClientAsync()).GetStream();
	var request = new StringBuilder();
	var one = new byte[1];
	while (!request.ToString().EndsWith(HttpConnectorProtocol.EndOfHeader) && await stream.ReadAsync(one) == 1) request.Append((char)one[0]);
	await HttpConnector.SendSimpleServerResponse(stream);
	var server = Endpoint.Create(stream, typeof(IGreeter).Assembly);
	server.AddLocalRpcTarget<IGreeter>(new Greeter());
	server.StartListening();
});

// The caller's part: connect in the background, wait until attached, then call once a name.
var client = new GreeterClient();
client.RunOnHttp("127.0.0.1", port, "greet", false);
// The token cancels after ten seconds, so the wait cannot last forever if no connection is ever
// attached.
await client.EnsureRunningAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
// The `!` relies on OnConnectAsync having set Greeter by the time EnsureRunningAsync completes.
foreach (var name in args) Console.WriteLine(await client.Greeter!.GreetAsync(name));

public interface IGreeter
{
	Task<string> GreetAsync(string name);
}

public class Greeter : IGreeter
{
	public Task<string> GreetAsync(string name) => Task.FromResult($"Hello, {name}!");
}

public class GreeterClient : RpcClient
{
	public IGreeter? Greeter;

	/// <summary>
	/// Readiness is judged only by whether the IGreeter proxy has been attached.
	/// </summary>
	public override bool EndpointsAttached => Greeter != null;

	protected override Task<Endpoint> CreateEndpointAsync(Stream stream) => Task.FromResult(Endpoint.Create(stream, typeof(IGreeter).Assembly));

	protected override Task<Action?> OnConnectAsync(Endpoint rpc)
	{
		Greeter = rpc.Attach<IGreeter>();
		return Task.FromResult<Action?>(null);
	}
}
