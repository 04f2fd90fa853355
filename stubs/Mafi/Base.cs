// Stand-in for the host game's base data (ids, costs, research builder and the game's own protos),
// written from the mod's callers alone. The game itself can't be had here.
using System.Collections.Generic;
using System.Linq;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Mods;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Localization;

namespace Mafi.Base
{
	public static class Ids
	{
		public static class Transports
		{
			public static readonly StaticEntityProto.ID FlatConveyorT3 = new("FlatConveyorT3");
			public static readonly StaticEntityProto.ID LooseMaterialConveyorT3 = new("LooseMaterialConveyorT3");
			public static readonly StaticEntityProto.ID PipeT4 = new("PipeT4");
			public static readonly StaticEntityProto.ID MoltenMetalChannel = new("MoltenMetalChannel");
		}

		public static class IoPortShapes
		{
			public static readonly IoPortShapeProto.ID FlatConveyor = new("PortShape_FlatConveyor");
			public static readonly IoPortShapeProto.ID LooseMaterialConveyor = new("PortShape_LooseMaterialConveyor");
			public static readonly IoPortShapeProto.ID Pipe = new("PortShape_Pipe");
			public static readonly IoPortShapeProto.ID MoltenMetalChannel = new("PortShape_MoltenMetalChannel");
		}

		public static class ToolbarCategories
		{
			public static readonly Proto.ID Transports_Flat = new("Transports_Flat");
			public static readonly Proto.ID Transports_Loose = new("Transports_Loose");
		}

		public static class Research
		{
			public static readonly ResearchNodeProto.ID MicrochipProduction2 = new("MicrochipProduction2");
		}

		public static class Products
		{
			public static readonly ProductProto.ID ConstructionParts3 = new("ConstructionParts3");
			public static readonly ProductProto.ID Steel = new("Steel");
			public static readonly ProductProto.ID Coal = new("Coal");
			public static readonly ProductProto.ID Slag = new("Slag");
		}
	}

	public static class Costs
	{
		public static class Transports
		{
			public static readonly EntityCostsTpl FlatConveyorT3 = EntityCostsTpl.Build.CP3(2).MaintenanceT1(0.2, 0);
			public static readonly EntityCostsTpl LooseConveyorT3 = EntityCostsTpl.Build.CP3(2).MaintenanceT1(0.2, 0);
			public static readonly EntityCostsTpl PipeT4 = EntityCostsTpl.Build.CP3(3).MaintenanceT1(0.3, 0);
			public static readonly EntityCostsTpl MoltenMetalChannel = EntityCostsTpl.Build.Steel(4);
			public static readonly Electricity ConveyorT3ElectricityPer100 = new(5);
		}
	}

	/// <summary>The game's own protos, which the game registers before any mod.</summary>
	public sealed class BaseData : IModData
	{
		/// <summary>
		/// Registers four products, four port shapes, two toolbar categories, one research node and
		/// four transports; the game's own base data registers far more protos of each kind.
		/// </summary>
		public void RegisterData(ProtoRegistrator registrator)
		{
			ProtosDb db = registrator.PrototypesDb;
			db.Add(new ProductProto(Ids.Products.ConstructionParts3, strings("Construction parts III"), new Quantity(3)));
			db.Add(new ProductProto(Ids.Products.Steel, strings("Steel"), new Quantity(3)));
			// The game's default is 5 a transported product for loose products.
			db.Add(new LooseProductProto(Ids.Products.Coal, strings("Coal"), new Quantity(5)));
			db.Add(new LooseProductProto(Ids.Products.Slag, strings("Slag"), new Quantity(2)));
			foreach (IoPortShapeProto.ID shape in new[] { Ids.IoPortShapes.FlatConveyor, Ids.IoPortShapes.LooseMaterialConveyor,
				Ids.IoPortShapes.Pipe, Ids.IoPortShapes.MoltenMetalChannel })
			{
				db.Add(new IoPortShapeProto(shape, strings(shape.Value)));
			}
			db.Add(new ToolbarEntryData(Ids.ToolbarCategories.Transports_Flat, strings("Flat transports")));
			db.Add(new ToolbarEntryData(Ids.ToolbarCategories.Transports_Loose, strings("Loose transports")));
			db.Add(new ResearchNodeProto(Ids.Research.MicrochipProduction2, strings("Microchip production II"), 40,
				new List<Proto>(), new List<TransportProto>(), new Vector2i(136, 12)));

			// Conveyors III: 3 a product, 0.8 tiles apart, 2 tiles/s. Pipe IV: 3 a product, 2 ticks apart.
			addTransport(registrator, Ids.Transports.FlatConveyorT3, "Flat conveyor III", 3, 0.8, 2.0,
				Ids.IoPortShapes.FlatConveyor, Costs.Transports.FlatConveyorT3, Ids.ToolbarCategories.Transports_Flat, false);
			addTransport(registrator, Ids.Transports.LooseMaterialConveyorT3, "Loose conveyor III", 3, 0.8, 2.0,
				Ids.IoPortShapes.LooseMaterialConveyor, Costs.Transports.LooseConveyorT3, Ids.ToolbarCategories.Transports_Loose, false);
			addTransport(registrator, Ids.Transports.PipeT4, "Pipe IV", 3, 0.5, 2.5,
				Ids.IoPortShapes.Pipe, Costs.Transports.PipeT4, Ids.ToolbarCategories.Transports_Flat, true);
			addTransport(registrator, Ids.Transports.MoltenMetalChannel, "Molten metal channel", 1, 0.5, 1.0,
				Ids.IoPortShapes.MoltenMetalChannel, Costs.Transports.MoltenMetalChannel, Ids.ToolbarCategories.Transports_Flat, false);
		}

		private static void addTransport(ProtoRegistrator registrator, StaticEntityProto.ID id, string name, int quantity,
			double spacing, double tilesPerSecond, IoPortShapeProto.ID portShape, EntityCostsTpl costs, Proto.ID category,
			bool usePerProductColoring)
		{
			var graphics = new TransportProto.Gfx(new ImmutableArray<TransportProto.Gfx.TransportCrossSectionLod>(), true,
				$"Assets/Base/Transports/{id.Value}.mat", 1.0.Tiles(), true, "Assets/Base/Transports/Build.prefab",
				Option<TransportProto.Gfx.FlowIndicatorSpec>.None, Option<string>.None,
				new Dictionary<TransportPillarAttachmentType, string>(), 0f,
				Option<TransportProto.Gfx.TransportInstancedRenderingData>.None, 0.5f, 1f, usePerProductColoring,
				Option<string>.None, true, 3, registrator.GetCategoriesProtos(category), false);
			registrator.PrototypesDb.Add(new TransportProto(id, strings(name), 0f, new Quantity(quantity), spacing.Tiles(),
				RelTile1f.FromTilesPerSecond(tilesPerSecond), 0.5.Tiles(), true, true, "", 4,
				registrator.PrototypesDb.GetOrThrow<IoPortShapeProto>(portShape), Costs.Transports.ConveyorT3ElectricityPer100, 50,
				true, true, costs.MapToEntityCosts(registrator), 2.Seconds(), graphics));
		}

		private static Proto.Str strings(string name) => new(Loc.Str(name + "__name", name, ""), Loc.Str(name + "__desc", "", ""));
	}
}

namespace Mafi.Base.Prototypes.Research
{
	public static class ResearchCosts
	{
		public const int ConveyorBeltsT3 = 60;
	}

	/// <summary>Builds a research node; BuildAndAdd resolves what it needs and unlocks from the ProtosDb.</summary>
	public sealed class ResearchNodeProtoBuilder
	{
		private readonly ProtosDb m_protosDb;

		public ResearchNodeProtoBuilder(ProtosDb protosDb) => m_protosDb = protosDb;

		public State Start(string name, ResearchNodeProto.ID id, int cost, string translationComment) =>
			new(m_protosDb, id, Loc.Str(id.Value + "__name", name, translationComment), cost);

		public sealed class State
		{
			private readonly ProtosDb m_protosDb;
			private readonly ResearchNodeProto.ID m_id;
			private readonly LocStr m_name;
			private readonly int m_cost;
			private readonly List<Proto.ID> m_requiredProtos = new();
			private readonly List<Proto.ID> m_transportsToUnlock = new();
			private LocStr m_description;
			private Vector2i m_gridPosition;

			internal State(ProtosDb protosDb, ResearchNodeProto.ID id, LocStr name, int cost)
			{
				m_protosDb = protosDb;
				m_id = id;
				m_name = name;
				m_cost = cost;
				m_description = Loc.Str(id.Value + "__desc", "", "");
			}

			public State Description(string description, string translationComment)
			{
				m_description = Loc.Str(m_id.Value + "__desc", description, translationComment);
				return this;
			}

			public State AddRequiredProto(Proto.ID id)
			{
				m_requiredProtos.Add(id);
				return this;
			}

			public State AddTransportToUnlock(StaticEntityProto.ID id)
			{
				m_transportsToUnlock.Add(id);
				return this;
			}

			public State SetGridPosition(Vector2i position)
			{
				m_gridPosition = position;
				return this;
			}

			public ResearchNodeProto BuildAndAdd() =>
				m_protosDb.Add(new ResearchNodeProto(m_id, new Proto.Str(m_name, m_description), m_cost,
					m_requiredProtos.Select(m_protosDb.GetOrThrow<Proto>).ToList(),
					m_transportsToUnlock.Select(m_protosDb.GetOrThrow<TransportProto>).ToList(), m_gridPosition));
		}
	}
}
