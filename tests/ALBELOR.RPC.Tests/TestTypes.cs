using ALBELOR.RPC.Runtime;
using MessagePack;
using MessagePack.Formatters;
using System;
using System.IO;
using System.Threading.Tasks;

namespace ALBELOR.RPC.Tests;

public interface IEcho
{
	Task<string> EchoAsync(string text);
	Task<Point> MirrorAsync(Point point);
}

/// <summary>
/// Shares the method name EchoAsync with IEcho.
/// </summary>
public interface IShout
{
	Task<string> EchoAsync(string text);
}

public class Point
{
	public int X;
	public string? Origin;
}

/// <summary>
/// Found by ReflectiveResolver in this assembly; a Point it reads is marked as coming from it.
/// </summary>
public class PointFormatter : IMessagePackFormatter<Point>
{
	public void Serialize(ref MessagePackWriter writer, Point value, MessagePackSerializerOptions options) => writer.Write(value.X);

	public Point Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options) => new() { X = reader.ReadInt32(), Origin = "formatter" };
}

public class Echo : IEcho
{
	public Task<string> EchoAsync(string text) => Task.FromResult("echo " + text);
	public Task<Point> MirrorAsync(Point point) => Task.FromResult(point);
}

public class Shout : IShout
{
	public Task<string> EchoAsync(string text) => Task.FromResult(text.ToUpperInvariant());
}

/// <summary>
/// The caller: attaches IEcho on each connection and drops it on disconnect.
/// </summary>
public class TestClient() : RpcClient(TimeSpan.FromMilliseconds(100))
{
	public IEcho? Echo;
	public TaskCompletionSource Disconnected = new(TaskCreationOptions.RunContinuationsAsynchronously);

	public override bool EndpointsAttached => Echo != null;

	protected override Task<Endpoint> CreateEndpointAsync(Stream stream) => Task.FromResult(Endpoint.Create(stream, typeof(TestClient).Assembly));

	protected override Task<Action?> OnConnectAsync(Endpoint rpc)
	{
		Echo = rpc.Attach<IEcho>();
		return Task.FromResult<Action?>(null);
	}

	protected override Task OnDisconnectAsync()
	{
		Echo = null;
		Disconnected.TrySetResult();
		return Task.CompletedTask;
	}
}
