// Stand-in for the host game's entities, products, ports and research, written from the mod's
// callers alone. The game itself can't be had here.
using System.Collections.Generic;
using System.Linq;
using Mafi.Base;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Entities
{
	public abstract class EntityProto : Proto
	{
		protected EntityProto(ID id, Str strings, EntityCosts costs) : base(id, strings) => Costs = costs;

		public EntityCosts Costs { get; }
	}

	public sealed record EntityCosts(IReadOnlyList<(ProductProto Product, Quantity Quantity)> Products, double MaintenancePerMonth);

	/// <summary>A cost template by product ids; MapToEntityCosts resolves the products.</summary>
	public sealed class EntityCostsTpl
	{
		private readonly List<(ProductProto.ID Id, int Quantity)> m_products = new();
		private double m_maintenancePerMonth;

		public static EntityCostsTpl Build => new();

		public EntityCostsTpl CP3(int quantity) => add(Ids.Products.ConstructionParts3, quantity);

		public EntityCostsTpl Steel(int quantity) => add(Ids.Products.Steel, quantity);

		public EntityCostsTpl MaintenanceT1(double perMonth, int idlePercent)
		{
			m_maintenancePerMonth = perMonth;
			return this;
		}

		public EntityCosts MapToEntityCosts(ProtoRegistrator registrator) =>
			new(m_products.Select(p => (registrator.PrototypesDb.GetOrThrow<ProductProto>(p.Id), new Quantity(p.Quantity))).ToList(),
				m_maintenancePerMonth);

		private EntityCostsTpl add(ProductProto.ID id, int quantity)
		{
			m_products.Add((id, quantity));
			return this;
		}
	}

	public interface IEntitiesManager
	{
		IEnumerable<T> GetAllEntitiesOfType<T>();
	}

	/// <summary>The game's entities of a running game, handed to the mod through the resolver.</summary>
	public sealed class EntitiesManager : IEntitiesManager
	{
		private readonly object[] m_entities;

		/// <summary>
		/// Holds only the fixed array of entities handed in here, so the set never changes; the
		/// game's EntitiesManager tracks entities as they are added and removed during play.
		/// </summary>
		public EntitiesManager(params object[] entities) => m_entities = entities;

		public IEnumerable<T> GetAllEntitiesOfType<T>() => m_entities.OfType<T>();
	}
}

namespace Mafi.Core.Entities.Static
{
	public abstract class StaticEntityProto : EntityProto
	{
		public new readonly record struct ID(string Value)
		{
			public static implicit operator Proto.ID(ID id) => new(id.Value);

			public override string ToString() => Value;
		}

		protected StaticEntityProto(ID id, Str strings, EntityCosts costs, Duration constructionDurationPerProduct)
			: base(id, strings, costs) => ConstructionDurationPerProduct = constructionDurationPerProduct;

		public Duration ConstructionDurationPerProduct { get; }
	}
}

namespace Mafi.Core.Entities.Static.Layout
{
	public enum TransportPillarAttachmentType
	{
	}
}

namespace Mafi.Core.Ports.Io
{
	public sealed class IoPortShapeProto : Proto
	{
		public new readonly record struct ID(string Value)
		{
			public static implicit operator Proto.ID(ID id) => new(id.Value);
		}

		public IoPortShapeProto(ID id, Str strings) : base(id, strings)
		{
		}
	}
}

namespace Mafi.Core.Products
{
	public class ProductProto : Proto
	{
		public new readonly record struct ID(string Value)
		{
			public static implicit operator Proto.ID(ID id) => new(id.Value);
		}

		public readonly Quantity MaxQuantityPerTransportedProduct;

		public ProductProto(ID id, Str strings, Quantity maxQuantityPerTransportedProduct) : base(id, strings) =>
			MaxQuantityPerTransportedProduct = maxQuantityPerTransportedProduct;
	}

	public sealed class LooseProductProto : ProductProto
	{
		public LooseProductProto(ID id, Str strings, Quantity maxQuantityPerTransportedProduct)
			: base(id, strings, maxQuantityPerTransportedProduct)
		{
		}
	}

	public sealed class ProductsSlimIdManager
	{
	}
}

namespace Mafi.Core.Research
{
	public sealed class ResearchNodeProto : Proto
	{
		public new readonly record struct ID(string Value)
		{
			public static implicit operator Proto.ID(ID id) => new(id.Value);
		}

		public ResearchNodeProto(ID id, Str strings, int cost, IReadOnlyList<Proto> requiredProtos,
			IReadOnlyList<TransportProto> transportsToUnlock, Vector2i gridPosition) : base(id, strings)
		{
			Cost = cost;
			RequiredProtos = requiredProtos;
			TransportsToUnlock = transportsToUnlock;
			GridPosition = gridPosition;
		}

		public int Cost { get; }

		public IReadOnlyList<Proto> RequiredProtos { get; }

		public IReadOnlyList<TransportProto> TransportsToUnlock { get; }

		public Vector2i GridPosition { get; }
	}
}
