/*
 * Keeps a client connected: the RunOn methods start a background loop that builds a connector,
 * connects, runs an endpoint until it completes, then waits RetryDelay and reconnects. Subclasses
 * create the endpoint and attach proxies. A semaphore holds one permit while a connection is up,
 * so EnsureRunning callers block until EndpointsAttached turns true.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace ALBELOR.RPC.Runtime;

public abstract class RpcClient(TimeSpan retryDelay)
{
	public RpcClient()
		: this(TimeSpan.FromSeconds(15))
	{ }

	private readonly TimeSpan RetryDelay = retryDelay;

	public abstract bool EndpointsAttached { get; }

	/// <summary>
	/// Starts at zero with a maximum of one; Run releases it once the endpoint is listening and
	/// takes it back on disconnect.
	/// </summary>
	private readonly SemaphoreSlim Semaphore = new(0, 1);

	protected abstract Task<Endpoint> CreateEndpointAsync(Stream stream);

	protected abstract Task<Action?> OnConnectAsync(Endpoint rpc);

	public void RunOnHttp(string host, int port, string endpoint, bool useTls)
	{
		RunOnHttp(new UriBuilder(useTls ? "https" : "http", host, port, endpoint).Uri);
	}

	public void RunOnHttp(Uri uri)
	{
		_ = Task.Run(() => RunWithRetry(() => new HttpConnector(uri), uri.ToString()));
	}

	public void RunOnPort(string host, int port)
	{
		_ = Task.Run(() => RunWithRetry(() => new RpcPortConnector(host, port), $"{host}:{port}"));
	}

	public void RunOnNamedPipe(string server, string name)
	{
		_ = Task.Run(() => RunWithRetry(() => new NamedPipeConnector(server, name), server + "/" + name));
	}

	protected async Task RunWithRetry(Func<IRpcConnector> connectorBuilder, string target)
	{
		// Only the first failure in a row is logged; a run that returns normally re-enables
		// logging.
		var logErrors = true;
		while (true)
		{
			try
			{
				Trace.WriteLine($"rpc connecting to {target}");
				using var connector = connectorBuilder();
				var stream = await connector.Connect();
				Trace.WriteLine($"rpc running on {target}");
				await Run(stream);
				logErrors = true;
			}
			catch (Exception e)
			{
				if (logErrors)
				{
					Trace.WriteLine($"rpc error talking to {target} with {e.Message}");
					logErrors = false;
				}
			}
			await Task.Delay(RetryDelay);
		}
	}

	public async Task EnsureRunningAsync(CancellationToken cancellationToken = default)
	{
		if (!EndpointsAttached)
		{
			Trace.WriteLine("wait for rpc server");
			while (!EndpointsAttached)
			{
				// The permit is taken and handed straight back, so every waiting caller passes
				// while connected; the loop then rechecks EndpointsAttached.
				await Semaphore.WaitAsync(cancellationToken);
				Semaphore.Release();
			}
			Trace.WriteLine("endpoints attached");
		}
	}

	public void EnsureRunning(CancellationToken cancellationToken = default)
	{
		if (!EndpointsAttached)
		{
			Trace.WriteLine("wait for rpc server");
			while (!EndpointsAttached)
			{
				Semaphore.Wait(cancellationToken);
				Semaphore.Release();
			}
			Trace.WriteLine("endpoints attached");
		}
	}

	protected async Task Run(Stream stream)
	{
		var released = false;
		try
		{
			using (var rpc = await CreateEndpointAsync(stream))
			{
				// OnConnectAsync runs before StartListening so proxies and targets exist before
				// messages flow; its returned action runs after listening starts.
				var action = await OnConnectAsync(rpc);
				rpc.StartListening();
				action?.Invoke();
				Semaphore.Release();
				released = true;
				await OnRunAsync(rpc);
				await rpc.Completion;
			}
		}
		catch (Exception e)
		{
			Trace.WriteLine(e);
		}
		finally
		{
			await OnDisconnectAsync();
			// The permit is reclaimed only if it was released; this Wait can block briefly while
			// an EnsureRunning caller holds it.
			if (released) Semaphore.Wait();
		}
	}

	protected virtual Task OnRunAsync(Endpoint rpc)
	{
		return Task.CompletedTask;
	}

	protected virtual Task OnDisconnectAsync()
	{
		return Task.CompletedTask;
	}
}
