// Stand-in for the host game's core API (quantities, mods, prototypes, localization), written from
// the mod's callers alone. The game itself can't be had here.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Base.Prototypes.Research;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Prototypes;
using Mafi.Localization;

namespace Mafi.Core
{
	public readonly record struct Quantity(int Value)
	{
		public PartialQuantity AsPartial => new(Value);

		public static Quantity operator *(Quantity quantity, int factor) => new(quantity.Value * factor);

		public static Quantity operator *(int factor, Quantity quantity) => new(quantity.Value * factor);

		public static Quantity operator /(Quantity quantity, int divisor) => new(quantity.Value / divisor);

		public override string ToString() => Value.ToString();
	}

	public readonly record struct PartialQuantity(float Value)
	{
		public static PartialQuantity operator *(PartialQuantity quantity, int factor) => new(quantity.Value * factor);

		public static PartialQuantity operator /(PartialQuantity quantity, int divisor) => new(quantity.Value / divisor);
	}

	public readonly record struct Electricity(int Value);

	public static class QuantityExtensions
	{
		public static Quantity Quantity(this int value) => new(value);
	}
}

namespace Mafi.Core.Game
{
	public interface IConfig
	{
	}
}

namespace Mafi.Core.Mods
{
	/// <summary>The game calls, in this order: EarlyInit, RegisterPrototypes, RegisterDependencies, Initialize, Dispose.</summary>
	public interface IMod : IDisposable
	{
		void EarlyInit(DependencyResolver resolver);

		void RegisterPrototypes(ProtoRegistrator registrator);

		void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded);

		void Initialize(DependencyResolver resolver, bool gameWasLoaded);

		void MigrateJsonConfig(VersionSlim fromVersion, Dict<string, object> json);
	}

	public interface IModData
	{
		void RegisterData(ProtoRegistrator registrator);
	}

	public sealed class ModManifest
	{
	}

	public sealed class ModJsonConfig
	{
		public ModJsonConfig(IMod mod)
		{
		}
	}

	public sealed class ProtoRegistrator
	{
		public ProtoRegistrator(ProtosDb protosDb)
		{
			PrototypesDb = protosDb;
			ResearchNodeProtoBuilder = new ResearchNodeProtoBuilder(protosDb);
		}

		public ProtosDb PrototypesDb { get; }

		public ResearchNodeProtoBuilder ResearchNodeProtoBuilder { get; }

		public void RegisterData<T>() where T : IModData, new() => new T().RegisterData(this);

		public ImmutableArray<ToolbarEntryData> GetCategoriesProtos(params Proto.ID[] categoryIds) =>
			new(categoryIds.Select(PrototypesDb.GetOrThrow<ToolbarEntryData>).ToArray());
	}
}

namespace Mafi.Core.Prototypes
{
	public abstract class Proto
	{
		public readonly record struct ID(string Value)
		{
			public override string ToString() => Value;
		}

		public readonly record struct Str(LocStr Name, LocStr DescShort);

		protected Proto(ID id, Str strings)
		{
			Id = id;
			Strings = strings;
		}

		public ID Id { get; }

		public Str Strings { get; }

		public Proto? NextTier { get; internal set; }

		public static Str CreateStrFromLocalized(ID id, LocStr name, LocStr description) => new(name, description);

		public override string ToString() => Id.Value;
	}

	/// <summary>A toolbar category that buildable protos are listed under.</summary>
	public sealed class ToolbarEntryData : Proto
	{
		public ToolbarEntryData(ID id, Str strings) : base(id, strings)
		{
		}
	}

	public sealed class ProtosDb
	{
		private readonly Dictionary<Proto.ID, Proto> m_protos = new();

		/// <summary>Throws when a proto of that id is already there.</summary>
		public T Add<T>(T proto, bool lockOnAdd = false) where T : Proto
		{
			if (!m_protos.TryAdd(proto.Id, proto))
				throw new InvalidOperationException($"A proto with id '{proto.Id}' is already registered.");
			return proto;
		}

		public T GetOrThrow<T>(Proto.ID id) where T : Proto =>
			m_protos.TryGetValue(id, out Proto? proto) && proto is T found
				? found
				: throw new KeyNotFoundException($"No proto '{id}' of type {typeof(T).Name}.");

		public IEnumerable<T> All<T>() where T : Proto => m_protos.Values.OfType<T>();
	}

	public static class ProtoTierExtensions
	{
		/// <summary>Links a proto to its next tier; a link already there is replaced only when asked.</summary>
		public static void SetNextTier<T, TNext>(this T proto, TNext nextTier, bool replaceExisting = false)
			where T : Proto where TNext : Proto
		{
			if (proto.NextTier != null && !replaceExisting)
				throw new InvalidOperationException($"'{proto.Id}' already has the next tier '{proto.NextTier.Id}'.");
			proto.NextTier = nextTier;
		}
	}
}

namespace Mafi.Localization
{
	public readonly record struct LocStr(string Id, string TranslatedString)
	{
		private static readonly (int Value, string Numeral)[] s_numerals =
		{
			(1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"),
			(50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I"),
		};

		/// <summary>The same text with a space and the number in Roman numerals after it.</summary>
		public LocStr AppendRomanNumeral(int number)
		{
			string numeral = "";
			foreach ((int value, string symbol) in s_numerals)
			{
				for (; number >= value; number -= value)
					numeral += symbol;
			}
			return this with { TranslatedString = $"{TranslatedString} {numeral}" };
		}

		public override string ToString() => TranslatedString;
	}

	public static class Loc
	{
		public static LocStr Str(string id, string enUs, string comment) => new(id, enUs);
	}
}
