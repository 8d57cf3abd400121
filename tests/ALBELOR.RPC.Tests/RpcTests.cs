/*
 * Exercises Endpoint, ReflectiveResolver, HttpConnector and the RpcClient transports over real
 * loopback TCP connections, named pipes and in-memory streams. Most tests get a linked pair of
 * Endpoints or a serving Endpoint. They register local targets and attach proxies before
 * StartListening, then check the replies. Most waits are bounded by Bound, so a stalled connection
 * fails the test instead of hanging it. In the HTTP tests the test plays the server by hand:
 * ReadHeader consumes the request, and the test writes the answer.
 */
using ALBELOR.RPC.Runtime;
using StreamJsonRpc;
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ALBELOR.RPC.Tests;

public class RpcTests
{
	private static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

	/// <summary>
	/// Each call makes a new source, so every wait gets its own full ten seconds.
	/// </summary>
	private static CancellationToken Timeout() => new CancellationTokenSource(Bound).Token;

	/// <summary>
	/// The test assembly is passed so that ReflectiveResolver can find PointFormatter there.
	/// </summary>
	private static Endpoint Create(Stream stream) => Endpoint.Create(stream, typeof(RpcTests).Assembly);

	/// <summary>
	/// Two endpoints over one loopback TCP connection, not yet listening.
	/// </summary>
	private static async Task<(Endpoint Server, Endpoint Client)> Link()
	{
		var (listener, port) = Listen();
		var client = new TcpClient();
		await client.ConnectAsync(IPAddress.Loopback, port);
		var server = await listener.AcceptTcpClientAsync();
		// Only one connection is needed, so the listener is stopped after the single accept.
		listener.Stop();
		return (Create(server.GetStream()), Create(client.GetStream()));
	}

	private static Endpoint Serve(Stream stream)
	{
		var endpoint = Create(stream);
		endpoint.AddLocalRpcTarget<IEcho>(new Echo());
		endpoint.StartListening();
		return endpoint;
	}

	private static (TcpListener, int) Listen(int port = 0)
	{
		// The default port 0 lets the OS pick a free port. Passing a port re-binds a known one, as
		// the RunOnPort test does.
		var listener = new TcpListener(IPAddress.Loopback, port);
		listener.Start();
		return (listener, ((IPEndPoint)listener.LocalEndpoint).Port);
	}

	private static async Task<string> ReadHeader(Stream stream)
	{
		var header = new StringBuilder();
		var one = new byte[1];
		while (!header.ToString().EndsWith(HttpConnectorProtocol.EndOfHeader) && await stream.ReadAsync(one) == 1) header.Append((char)one[0]);
		return header.ToString();
	}

	[Fact]
	public async Task EndpointServesAndCallsBothWays()
	{
		var (server, client) = await Link();
		// Each side serves one interface and attaches the other side's, so calls run in both
		// directions. All of this is set up before either side starts listening.
		server.AddLocalRpcTarget<IEcho>(new Echo());
		client.AddLocalRpcTarget<IShout>(new Shout());
		var echo = client.Attach<IEcho>();
		var shout = server.Attach<IShout>();
		server.StartListening();
		client.StartListening();

		Assert.Equal("echo hi", await echo.EchoAsync("hi").WaitAsync(Bound));
		Assert.Equal("HI", await shout.EchoAsync("hi").WaitAsync(Bound));
	}

	[Fact]
	public async Task FullyQualifyNamesPrefixesBothSides()
	{
		var (server, client) = await Link();
		// With qualified names, IEcho.EchoAsync and IShout.EchoAsync can both be served by one
		// endpoint without clashing.
		server.FullyQualifyNames = client.FullyQualifyNames = true;
		server.AddLocalRpcTarget<IEcho>(new Echo());
		server.AddLocalRpcTarget<IShout>(new Shout());
		var echo = client.Attach<IEcho>();
		var shout = client.Attach<IShout>();
		server.StartListening();
		client.StartListening();
		Assert.Equal("echo hi", await echo.EchoAsync("hi").WaitAsync(Bound));
		Assert.Equal("HI", await shout.EchoAsync("hi").WaitAsync(Bound));

		// In the second pair only the serving side qualifies its names, so the bare name sent by
		// the other side matches nothing and the call must fail.
		var (qualified, bare) = await Link();
		qualified.FullyQualifyNames = true;
		qualified.AddLocalRpcTarget<IEcho>(new Echo());
		var unqualified = bare.Attach<IEcho>();
		qualified.StartListening();
		bare.StartListening();
		await Assert.ThrowsAsync<RemoteMethodNotFoundException>(() => unqualified.EchoAsync("hi").WaitAsync(Bound));
	}

	[Fact]
	public void WithoutFullyQualifyNamesARegisteredNameThrows()
	{
		// A MemoryStream is enough here because the clash is detected at registration, before any
		// call is made.
		using var endpoint = Create(new MemoryStream());
		endpoint.Attach<IEcho>();
		// IShout.EchoAsync has the same name as the already attached IEcho.EchoAsync. The error
		// message must name both types.
		var clash = Assert.Throws<Exception>(() => endpoint.Attach<IShout>());
		Assert.Contains(typeof(IShout).FullName!, clash.Message);
		Assert.Contains(typeof(IEcho).FullName!, clash.Message);

		endpoint.AddLocalRpcTarget<IShout>(new Shout());
		// Registering the same interface twice must also throw.
		Assert.Throws<Exception>(() => endpoint.AddLocalRpcTarget<IShout>(new Shout()));

		// Two class types share only what object declares, which is not served.
		using var classes = Create(new MemoryStream());
		classes.AddLocalRpcTarget(new Echo());
		classes.AddLocalRpcTarget(new Point());
	}

	[Fact]
	public async Task ReflectiveResolverFormattersAreUsedOnTheWire()
	{
		var (server, client) = await Link();
		server.AddLocalRpcTarget<IEcho>(new Echo());
		var echo = client.Attach<IEcho>();
		server.StartListening();
		client.StartListening();
		// PointFormatter writes only X and sets Origin to "formatter" when it reads. An Origin of
		// "formatter" on the reply therefore proves that the formatter ran on the wire in both
		// directions.
		var point = await echo.MirrorAsync(new Point { X = 7 }).WaitAsync(Bound);
		Assert.Equal((7, "formatter"), (point.X, point.Origin));

		var assembly = typeof(RpcTests).Assembly;
		// The test assembly holds no string formatter, so the result must be null.
		Assert.Null(new ReflectiveResolver(assembly).GetFormatter<string>());
		// Passing the same assembly twice must be rejected.
		Assert.Throws<ArgumentException>(() => new ReflectiveResolver(assembly, assembly));
	}

	[Fact]
	public async Task RunOnHttpUpgradesThenCalls()
	{
		var (listener, port) = Listen();
		var client = new TestClient();
		client.RunOnHttp("127.0.0.1", port, "rpc", false);
		// The test plays the HTTP server: it accepts the connection, checks the request, answers
		// it and then serves IEcho on the same stream.
		var stream = (await listener.AcceptTcpClientAsync().WaitAsync(Bound)).GetStream();
		var request = await ReadHeader(stream).WaitAsync(Bound);
		Assert.StartsWith("GET /rpc HTTP/1.1\r\n", request);
		Assert.Contains("Upgrade: albelor-rpc\r\n", request);
		await HttpConnector.SendSimpleServerResponse(stream);
		using var server = Serve(stream);

		await client.EnsureRunningAsync(Timeout());
		Assert.Equal("echo hi", await client.Echo!.EchoAsync("hi").WaitAsync(Bound));
	}

	[Theory]
	[InlineData("HTTP/1.1 101 Switching Protocols\r\n\r\n")]
	[InlineData("HTTP/1.1 404 Not Found\r\n\r\n")]
	public async Task HttpConnectLeavesWhatFollowsTheAnswerOnTheStream(string answer)
	{
		var (listener, port) = Listen();
		// Connect is started before the accept, and its task completes only once the answer has
		// been read.
		var connect = new HttpConnector(new Uri($"http://127.0.0.1:{port}/")).Connect();
		var server = (await listener.AcceptTcpClientAsync().WaitAsync(Bound)).GetStream();
		await ReadHeader(server).WaitAsync(Bound);
		// Three extra bytes follow the answer. For both a 101 and a 404 status, the test expects
		// Connect to return a stream that still holds them.
		await server.WriteAsync(Encoding.ASCII.GetBytes(answer).Concat(new byte[] { 1, 2, 3 }).ToArray());

		var stream = await connect.WaitAsync(Bound);
		var rest = new byte[3];
		await stream.ReadExactlyAsync(rest).AsTask().WaitAsync(Bound);
		Assert.Equal(new byte[] { 1, 2, 3 }, rest);
	}

	[Fact]
	public async Task HttpConnectorDisposeClosesAFailedHandshake()
	{
		var (listener, port) = Listen();
		var connector = new HttpConnector(new Uri($"http://127.0.0.1:{port}/"));
		var connect = connector.Connect();
		var server = (await listener.AcceptTcpClientAsync().WaitAsync(Bound)).GetStream();
		await ReadHeader(server).WaitAsync(Bound);
		// An answer of 1100 'x' bytes is sent, and Connect is expected to throw on it.
		await server.WriteAsync(Enumerable.Repeat((byte)'x', 1100).ToArray());
		await Assert.ThrowsAsync<Exception>(() => connect.WaitAsync(Bound));

		// After Dispose, the server side must see the connection end, either as a zero-byte read
		// or as an IOException.
		connector.Dispose();
		try
		{
			Assert.Equal(0, await server.ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(2)));
		}
		catch (IOException) { }
	}

	[Fact]
	public async Task RunOnPortRetriesAndReconnects()
	{
		var (probe, port) = Listen();
		// The probe only finds a free port; stopping it leaves nothing listening, so RunOnPort's
		// first attempts fail and must be retried.
		probe.Stop();
		var client = new TestClient();
		client.RunOnPort("127.0.0.1", port);
		await Task.Delay(300);
		// The listener is bound to the same port only after the client has been retrying for a
		// while.
		var (listener, _) = Listen(port);

		var server = Serve((await listener.AcceptTcpClientAsync().WaitAsync(Bound)).GetStream());
		client.EnsureRunning(Timeout());
		Assert.Equal("echo one", await client.Echo!.EchoAsync("one").WaitAsync(Bound));

		// Disposing the server ends the connection, so OnDisconnectAsync runs and completes
		// Disconnected. The client then reconnects to the same listener, which is still accepting.
		server.Dispose();
		await client.Disconnected.Task.WaitAsync(Bound);
		using var again = Serve((await listener.AcceptTcpClientAsync().WaitAsync(Bound)).GetStream());
		client.EnsureRunning(Timeout());
		Assert.Equal("echo two", await client.Echo!.EchoAsync("two").WaitAsync(Bound));
	}

	[Fact]
	public async Task RunOnNamedPipeConnects()
	{
		// A unique pipe name keeps separate test runs from colliding.
		var name = "albelor-" + Guid.NewGuid().ToString("N");
		using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
		var client = new TestClient();
		client.RunOnNamedPipe(".", name);
		await pipe.WaitForConnectionAsync().WaitAsync(Bound);
		using var server = Serve(pipe);

		await client.EnsureRunningAsync(Timeout());
		Assert.Equal("echo hi", await client.Echo!.EchoAsync("hi").WaitAsync(Bound));
	}

	[Fact]
	public async Task EnsureRunningWaitsUntilAttached()
	{
		var name = "albelor-" + Guid.NewGuid().ToString("N");
		var client = new TestClient();
		client.RunOnNamedPipe(".", name);
		// No pipe server exists yet, so both the async and the blocking wait must still be pending
		// after the delay.
		var waiting = client.EnsureRunningAsync(Timeout());
		var waitingSync = Task.Run(() => client.EnsureRunning(Timeout()));
		await Task.Delay(300);
		Assert.False(waiting.IsCompleted || waitingSync.IsCompleted);

		// The server pipe is created only now, which lets the client's pending connection complete
		// and its proxy attach.
		using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
		await pipe.WaitForConnectionAsync().WaitAsync(Bound);
		await Task.WhenAll(waiting, waitingSync).WaitAsync(Bound);
		Assert.True(client.EndpointsAttached);
	}
}
