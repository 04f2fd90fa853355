// Stand-in for the host game's transports (the proto and the built entity), written from the mod's
// callers alone. The game itself can't be had here.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Ports.Io;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Factory.Transports;

public sealed class TransportProto : StaticEntityProto
{
	public readonly RelTile1f SpeedPerTick;
	public readonly Quantity MaxQuantityPerTransportedProduct;
	/// <summary>Ticks between two products: spacing / speed, rounded, at least 1.</summary>
	public readonly int ProductSpacingWaypoints;
	public readonly PartialQuantity ThroughputPerTick;
	public readonly Quantity ThroughputPer60;

	public TransportProto(ID id, Str strings, float surfaceRelativeHeight, Quantity capacity, RelTile1f width,
		RelTile1f speedPerTick, RelTile1f zStepLength, bool needsPillarsAtGround, bool canBeBuried,
		string tileSurfaceWhenOnGround, int maxPillarSupportRadius, IoPortShapeProto ioPortShapeProto,
		Electricity nominallyWorkingElectricityConsumption, int cornersSharpnessPercent, bool allowMixedProducts,
		bool isBuildable, EntityCosts costs, Duration constructionDurationPerProduct, Gfx graphics)
		: base(id, strings, costs, constructionDurationPerProduct)
	{
		SurfaceRelativeHeight = surfaceRelativeHeight;
		MaxQuantityPerTransportedProduct = capacity;
		TransportedProductsSpacing = width;
		SpeedPerTick = speedPerTick;
		ZStepLength = zStepLength;
		NeedsPillarsAtGround = needsPillarsAtGround;
		CanBeBuried = canBeBuried;
		TileSurfaceWhenOnGround = tileSurfaceWhenOnGround;
		MaxPillarSupportRadius = maxPillarSupportRadius;
		PortsShape = ioPortShapeProto;
		BaseElectricityCost = nominallyWorkingElectricityConsumption;
		CornersSharpnessPercent = cornersSharpnessPercent;
		AllowMixedProducts = allowMixedProducts;
		IsBuildable = isBuildable;
		Graphics = graphics;

		// The ratio is taken in floats because this stub's Fix32 holds a float; the game's Fix32
		// is a fixed-point number, so its arithmetic and rounding can differ.
		ProductSpacingWaypoints = Math.Max(1, (int)MathF.Round(width.Value.ToFloat() / speedPerTick.Value.ToFloat()));
		ThroughputPerTick = capacity.AsPartial / ProductSpacingWaypoints;
		ThroughputPer60 = 60.Seconds().Ticks * capacity / ProductSpacingWaypoints;
	}

	public float SurfaceRelativeHeight { get; }
	public RelTile1f TransportedProductsSpacing { get; }
	public RelTile1f ZStepLength { get; }
	public bool NeedsPillarsAtGround { get; }
	public bool CanBeBuried { get; }
	public string TileSurfaceWhenOnGround { get; }
	public int MaxPillarSupportRadius { get; }
	public IoPortShapeProto PortsShape { get; }
	public Electricity BaseElectricityCost { get; }
	public int CornersSharpnessPercent { get; }
	public bool AllowMixedProducts { get; }
	public bool IsBuildable { get; }
	public Gfx Graphics { get; }

	public sealed record Gfx(
		ImmutableArray<Gfx.TransportCrossSectionLod> CrossSectionLods,
		bool RenderProducts,
		string MaterialPath,
		RelTile1f TransportUvLength,
		bool RenderTransportedProducts,
		string SoundOnBuildPrefabPath,
		Option<Gfx.FlowIndicatorSpec> FlowIndicator,
		Option<string> VerticalConnectorPrefabPath,
		IReadOnlyDictionary<TransportPillarAttachmentType, string> PillarAttachments,
		float UvShiftY,
		Option<Gfx.TransportInstancedRenderingData> InstancedRenderingData,
		float CrossSectionRadius,
		float CrossSectionScale,
		bool UsePerProductColoring,
		Option<string> IconPath,
		bool UseInstancedRendering,
		int MaxRenderedLod,
		ImmutableArray<ToolbarEntryData>? Categories,
		bool HideInToolbar)
	{
		public sealed class TransportCrossSectionLod
		{
		}

		public sealed class FlowIndicatorSpec
		{
		}

		public sealed class TransportInstancedRenderingData
		{
		}
	}
}

/// <summary>A built transport. The game colours it in updateTransportColor.</summary>
public sealed class Transport
{
	/// <summary>The colour the game gives every transport.</summary>
	public static readonly ColorRgba GAME_COLOR = new(0xFF808080);

	private ColorRgba m_transportColor;

	/// <summary>
	/// The game's Transport constructor takes more than the prototype; this stub builds a transport
	/// from its prototype alone.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public Transport(TransportProto prototype)
	{
		Prototype = prototype;
		updateTransportColor();
	}

	private Transport(TransportProto prototype, ColorRgba savedColor)
	{
		Prototype = prototype;
		m_transportColor = savedColor;
	}

	public TransportProto Prototype { get; }

	public ColorRgba TransportColor => m_transportColor;

	public ColorRgba TransportAccentColor { get; private set; }

	/// <summary>A transport of a saved game: its saved colour comes back as it was, without the public constructor.</summary>
	public static Transport RestoreFromSave(TransportProto prototype, ColorRgba savedColor) => new(prototype, savedColor);

	/// <summary>The game recolours a transport when what it carries changes.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnCarriedProductsChanged() => updateTransportColor();

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void updateTransportColor() => m_transportColor = GAME_COLOR;
}
