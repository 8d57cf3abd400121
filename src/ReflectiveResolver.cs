/*
 * Finds MessagePack formatters by reflection, mapping each value type T to a type in the scanned
 * assemblies that implements IMessagePackFormatter<T>. Scans are cached per assembly in a static
 * dictionary guarded by a lock. Each GetFormatter call creates a new formatter instance through
 * its parameterless constructor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System;
using MessagePack.Formatters;
using MessagePack;

namespace ALBELOR.RPC;

public class ReflectiveResolver : IFormatterResolver
{
	private readonly Dictionary<Type, Type> FormatterDict;

	private static Type? GetValueTypeFromFormatter(Type formatterType)
	{
		// Only the first matching IMessagePackFormatter<> interface counts, so a type that formats
		// several value types is registered for one of them.
		var interfaceType = formatterType
			.GetInterfaces()
			.FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IMessagePackFormatter<>));

		if (interfaceType == null) return null;

		return interfaceType.GetGenericArguments().FirstOrDefault();
	}

	private static readonly Dictionary<Assembly, Dictionary<Type, Type>> FormatterDictsByAssembly = new();

	private static Dictionary<Type, Type> GetFormatterDictForAssembly(Assembly assembly)
	{
		lock (FormatterDictsByAssembly)
		{
			if (!FormatterDictsByAssembly.TryGetValue(assembly, out var result))
			{
				// ToDictionary throws if two formatters in one assembly handle the same value
				// type.
				result = assembly.GetTypes()
				   .Select(t => (formatterType: t, valueType: GetValueTypeFromFormatter(t)))
				   .Where(t => t.valueType != null)
				   .ToDictionary(t => t.valueType!, t => t.formatterType);

				FormatterDictsByAssembly.Add(assembly, result);
			}
			return result;
		}
	}

	public ReflectiveResolver(Assembly assembly)
	{
		FormatterDict = GetFormatterDictForAssembly(assembly);
	}

	public ReflectiveResolver(params Assembly[] assemblies)
	{
		// Merging throws likewise when two of the given assemblies both cover one value type.
		FormatterDict = assemblies.SelectMany(GetFormatterDictForAssembly).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
	}

	public IMessagePackFormatter<T>? GetFormatter<T>()
	{
		// Returning null for unknown types lets a composite resolver fall through to the next one.
		if (!FormatterDict.TryGetValue(typeof(T), out var formatterType)) return null;
		return Activator.CreateInstance(formatterType) as IMessagePackFormatter<T>;
	}
}
