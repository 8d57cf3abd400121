/*
 * Wraps a StreamJsonRpc connection that exchanges length-prefixed MessagePack messages over a
 * single stream, used for both reading and writing. Create builds the resolver chain and the
 * connection. Attach and AddLocalRpcTarget then register remote proxies and local targets. Each
 * registration either checks that method names are unique on its side or prefixes them with the
 * registering type's full name. StartListening begins processing, and Completion reports when the
 * connection ends.
 */
using MessagePack;
using MessagePack.Resolvers;
using Microsoft;
using StreamJsonRpc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace ALBELOR.RPC;

public class Endpoint : IDisposable
{
	/// <summary>
	/// If set to true, all registered RPC methods and events will be prefixed with the FullName of the registering type, guaranteeing no name conflicts.
	/// </summary>
	public bool FullyQualifyNames;

	/// <summary>
	/// Maps each method name to the first overload seen, one map per direction; used only when
	/// FullyQualifyNames is false, to detect name collisions between registered types.
	/// </summary>
	private readonly Dictionary<string, MethodInfo> LocalMethods = new(), RemoteMethods = new();

	private JsonRpc Rpc;

	public T Attach<T>() where T : class
	{
		if (!FullyQualifyNames) CheckUniqueMethods(RemoteMethods, typeof(T));
		// With qualification on, a method Ping on type A.B travels as "A.B-Ping" and events are
		// renamed the same way; null options keep the plain names.
		var options = !FullyQualifyNames ? null : new JsonRpcProxyOptions()
		{
			MethodNameTransform = GetFullyQualifiedName<T>,
			EventNameTransform = GetFullyQualifiedName<T>,
		};
		return Rpc.Attach<T>(options);
	}

	private static string GetFullyQualifiedName<T>(string name)
	{
		return typeof(T).FullName + '-' + name;
	}

	public void AddLocalRpcTarget<T>(T target)
	{
		if (!FullyQualifyNames) CheckUniqueMethods(LocalMethods, typeof(T));
		var options = !FullyQualifyNames ? null : new JsonRpcTargetOptions()
		{
			MethodNameTransform = GetFullyQualifiedName<T>,
			EventNameTransform = GetFullyQualifiedName<T>,
		};
		Rpc.AddLocalRpcTarget(target, options);
	}

	private static void CheckUniqueMethods(Dictionary<string, MethodInfo> methodDict, Type type)
	{
		// Overloads are grouped by name, so a type with three Send overloads records "Send" once;
		// members inherited from object are skipped. On a clash the exception is thrown mid-loop,
		// and names recorded before it stay in the map.
		foreach (var group in type.GetMethods().Where(m => m.DeclaringType != typeof(object)).GroupBy(m => m.Name))
		{
			var name = group.Key;
			if (methodDict.TryGetValue(name, out var existing)) throw new Exception(
				$"cannot add method {name} for {type.FullName} as it already exists for {existing?.DeclaringType?.FullName}"
			);
			methodDict.Add(name, group.First());
		}
	}

	public void StartListening()
	{
		Rpc.StartListening();
	}

	public Task Completion => Rpc.Completion;

	public static Endpoint Create(Stream stream, Assembly assemblyToReflect)	=> Create(stream, new ReflectiveResolver(assemblyToReflect));
	public static Endpoint Create(Stream stream, params Assembly[] assembliesToReflect)	=> Create(stream, new ReflectiveResolver(assembliesToReflect));

	/// <summary>
	/// CompositeResolver asks resolvers in order and takes the first formatter found, so DateTime
	/// handling comes first and caller resolvers override the contractless fallback; a null array
	/// counts as empty.
	/// </summary>
	public static Endpoint Create(Stream stream, params IFormatterResolver[] resolvers)
	{
		// End of chain: Resolve .NET Standard types, allow non-[MessagePackObject] types
		var resolver = CompositeResolver.Create([
			NativeDateTimeResolver.Instance,
			.. (resolvers ?? []),
			ContractlessStandardResolverAllowPrivate.Instance
		]);
		var options = MessagePackSerializerOptions.Standard.WithResolver(resolver);
		var formatter = new MessagePackFormatter();
		formatter.SetMessagePackSerializerOptions(options);
		// Rpc is assigned only here, so an Endpoint must be obtained through Create before Attach,
		// StartListening, Completion or Dispose are used.
		return new Endpoint()
		{
			Rpc = new JsonRpc(new LengthHeaderMessageHandler(stream, stream, formatter: formatter))
		};
	}

	public void Dispose()
	{
		Rpc.Dispose();
	}
}
