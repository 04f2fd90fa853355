/*
 * Registers extra transport tiers and the research that unlocks them when the mod's data is
 * loaded: pipe tiers V and VI, a sixth flat and loose conveyor tier, and second and third molten
 * metal channel tiers. Each new tier is built by ExtendTransport, which clones most properties and
 * graphics from a lower-tier transport and swaps in new speed, spacing, costs and capacity. Values
 * that differ from what the constructor stored are then written into the built prototype's
 * read-only fields by reflection through SetReadOnlyField. RegisterData fixes the order, because
 * each builder fetches its source tier with GetOrThrow, so that tier must already be in the
 * database.
 */
using System;
using System.Reflection;
using Mafi;
using Mafi.Base;
using Mafi.Base.Prototypes.Research;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Localization;

namespace CustomPipes {
  /// <summary>
  /// Central place for all custom entity IDs that don't conflict with base game IDs.
  /// </summary>
  public static class CustomIds {
    /// <summary>
    /// Prototype IDs under a "Custom" prefix; the builders below create their pipe IDs from the
    /// plain strings "PipeT5" and "PipeT6" instead.
    /// </summary>
    public static readonly StaticEntityProto.ID PipeT5 = new StaticEntityProto.ID("CustomPipeT5");
    public static readonly StaticEntityProto.ID PipeT6 = new StaticEntityProto.ID("CustomPipeT6");

    /// <summary>
    /// Cost templates turned into entity costs with MapToEntityCosts; pipe VI uses its template,
    /// while pipe V copies pipe IV's costs.
    /// </summary>
    public static class Costs {
      public static readonly EntityCostsTpl PipeT5 = EntityCostsTpl.Build
        .CP3(84)
        .MaintenanceT1(2.8, 0);

      public static readonly EntityCostsTpl PipeT6 = EntityCostsTpl.Build
        .CP3(168)
        .Steel(140)
        .MaintenanceT1(5.6, 0);
    }
  }

  /// <summary>
  /// Per-tier colors; those passed to ExtendTransport as customColor are forwarded to ColorRegistry
  /// together with the accentOnly flag.
  /// </summary>
  internal static class TransportColors {
    public static readonly ColorRgba FlatConveyorT4  = new ColorRgba(0xFF4A90D9);
    public static readonly ColorRgba FlatConveyorT5  = new ColorRgba(0xFF2563EB);
    public static readonly ColorRgba FlatConveyorT6  = new ColorRgba(0xFF7C3AED);
    public static readonly ColorRgba LooseConveyorT4 = new ColorRgba(0xFF4ADE80);
    public static readonly ColorRgba LooseConveyorT5 = new ColorRgba(0xFF16A34A);
    public static readonly ColorRgba LooseConveyorT6 = new ColorRgba(0xFF06B6D4);

    public static readonly ColorRgba PipeT5          = new ColorRgba(0xFFFB923C);
    public static readonly ColorRgba PipeT6          = new ColorRgba(0xFFF43F5E);
    public static readonly ColorRgba MoltenChannelT2 = new ColorRgba(0xFFFBBF24);
    public static readonly ColorRgba MoltenChannelT3 = new ColorRgba(0xFFF59E0B);
  }

  /// <summary>
  /// Mod data entry point that builds and adds the new transport and research prototypes.
  /// </summary>
  class CustomPipesData : IModData {
    /// <summary>
    /// AddPipeT6 looks up the prototype AddPipeT5 adds, so these two calls must stay in this order;
    /// the research calls come last so the transports they unlock are already registered.
    /// </summary>
    public void RegisterData(ProtoRegistrator registrator) {
      AddPipeT5(registrator);
      AddPipeT6(registrator);
      AddFlatConveyorT6(registrator);
      AddLooseConveyorT6(registrator);
      AddMoltenMetalChannelTiers(registrator);

      // Tier 4 research unlocks
      AddConveyorBeltsT4Research(registrator);

      // Tier 5 research
      AddConveyorBeltsT5Research(registrator);

      // Tier 6 research
      AddConveyorBeltsT6Research(registrator);
    }

    /// <summary>
    /// Derives pipe V from the base game's pipe IV: double speed, same spacing, costs and capacity,
    /// with the texture shifted by 3 along Y. For example, if pipe IV moves s tiles per tick, pipe
    /// V moves 2s.
    /// </summary>
    private void AddPipeT5(ProtoRegistrator registrator) {
      TransportProto pipeT4 = registrator.PrototypesDb.GetOrThrow<TransportProto>(Ids.Transports.PipeT4);
      float pipeT4Speed = pipeT4.SpeedPerTick.Value.ToFloat();
      StaticEntityProto.ID id = new StaticEntityProto.ID("PipeT5");
      TransportProto pipeT5 = ExtendTransport(
        pipeT4,
        id,
        Proto.CreateStrFromLocalized(id,
          Loc.Str(id.Value + "__name", ModTranslation.Get("Pipe V"), "advanced pipe"),
          Loc.Str(id.Value + "__desc", ModTranslation.Get("Advanced pipe with 100% higher throughput than Pipe IV."), "description of T5 pipe")),
        (pipeT4Speed * 2f).Tiles(),
        pipeT4.TransportedProductsSpacing,
        pipeT4.Costs,
        pipeT4.MaxQuantityPerTransportedProduct,
        pipeT4.Graphics.UvShiftY + 3f,
        pipeT4.Graphics.CrossSectionScale,
        pipeT4.Graphics.CrossSectionRadius,
        customIconPath: BaseGameTransportIcon(Ids.Transports.PipeT4),
        customColor: TransportColors.PipeT5,
        accentOnly: true);
      // Adding before SetNextTier keeps the database and the tier chain in step; pipe IV's next
      // tier becomes pipe V.
      registrator.PrototypesDb.Add(pipeT5);
      pipeT4.SetNextTier(pipeT5);
    }

    private void AddPipeT6(ProtoRegistrator registrator) {
      // Fetches the prototype added by AddPipeT5 under the same string ID, and throws if that
      // method has not run.
      TransportProto pipeT5 = registrator.PrototypesDb.GetOrThrow<TransportProto>(new StaticEntityProto.ID("PipeT5"));
      StaticEntityProto.ID id = new StaticEntityProto.ID("PipeT6");
      // Copies pipe V's speed and spacing, takes its costs from CustomIds.Costs.PipeT6, and
      // requests a capacity of 6. Because 6 is above ExtendTransport's limit of 3, the prototype
      // is built with 3 and then patched back to 6.
      TransportProto pipeT6 = ExtendTransport(
        pipeT5,
        id,
        Proto.CreateStrFromLocalized(id,
          Loc.Str(id.Value + "__name", ModTranslation.Get("Pipe VI"), "ultimate pipe"),
          Loc.Str(id.Value + "__desc", ModTranslation.Get("Advanced pipe with 100% higher throughput than Pipe V, reaching 3600 units per minute."), "description of T6 pipe")),
        pipeT5.SpeedPerTick,
        pipeT5.TransportedProductsSpacing,
        CustomIds.Costs.PipeT6.MapToEntityCosts(registrator),
        6.Quantity(),
        pipeT5.Graphics.UvShiftY + 3f,
        pipeT5.Graphics.CrossSectionScale,
        pipeT5.Graphics.CrossSectionRadius,
        customIconPath: BaseGameTransportIcon(Ids.Transports.PipeT4),
        customColor: TransportColors.PipeT6,
        accentOnly: true);
      registrator.PrototypesDb.Add(pipeT6);
      pipeT5.SetNextTier(pipeT6);
    }

    /// <summary>
    /// Extends the flat conveyor V prototype, which must already be in the database, since
    /// GetOrThrow throws if it is missing.
    /// </summary>
    private void AddFlatConveyorT6(ProtoRegistrator registrator) {
      TransportProto flatConveyorT5 = registrator.PrototypesDb.GetOrThrow<TransportProto>(AdvancedConveyorIds.Transports.FlatConveyorT5);
      StaticEntityProto.ID id = AdvancedConveyorIds.Transports.FlatConveyorT6;
      // Sets speed directly as 8 tiles per second with 0.8-tile spacing, and reuses the base flat
      // conveyor III costs and icon. The requested capacity of 6 takes the same cap-then-patch
      // path as pipe VI. accentOnly is left false, so per-product coloring is turned off here.
      TransportProto flatConveyorT6 = ExtendTransport(
        flatConveyorT5,
        id,
        Proto.CreateStrFromLocalized(id,
          Loc.Str(id.Value + "__name", ModTranslation.Get("Flat Conveyor VI"), "ultimate flat conveyor belt"),
          Loc.Str(id.Value + "__desc", ModTranslation.Get("Ultimate conveyor for unit products or finished goods, reaching 3600 units per minute."), "description of T6 flat conveyor belt")),
        RelTile1f.FromTilesPerSecond(8.0),
        0.8.Tiles(),
        Mafi.Base.Costs.Transports.FlatConveyorT3.MapToEntityCosts(registrator),
        6.Quantity(),
        flatConveyorT5.Graphics.UvShiftY + 2f,
        flatConveyorT5.Graphics.CrossSectionScale,
        flatConveyorT5.Graphics.CrossSectionRadius,
        customIconPath: BaseGameTransportIcon(Ids.Transports.FlatConveyorT3),
        customColor: TransportColors.FlatConveyorT6);
      registrator.PrototypesDb.Add(flatConveyorT6);
      flatConveyorT5.SetNextTier(flatConveyorT6);
    }

    /// <summary>
    /// Extends loose conveyor V, which must already be registered.
    /// </summary>
    private void AddLooseConveyorT6(ProtoRegistrator registrator) {
      TransportProto looseConveyorT5 = registrator.PrototypesDb.GetOrThrow<TransportProto>(AdvancedConveyorIds.Transports.LooseMaterialConveyorT5);
      // Twice the tier V speed; for example, a tier V speed of 0.5 tiles per tick gives a target
      // of 1.0.
      RelTile1f targetSpeed = (looseConveyorT5.SpeedPerTick.Value.ToFloat() * 2f).Tiles();
      StaticEntityProto.ID id = AdvancedConveyorIds.Transports.LooseMaterialConveyorT6;
      // The constructor receives tier V's unchanged speed, while targetSpeedPerTick carries the
      // doubled value. The two differ for any nonzero speed, so ExtendTransport always applies
      // PatchTransportSpeed afterwards.
      TransportProto looseConveyorT6 = ExtendTransport(
        looseConveyorT5,
        id,
        Proto.CreateStrFromLocalized(id,
          Loc.Str(id.Value + "__name", ModTranslation.Get("Loose Conveyor VI"), "ultimate u-shaped conveyor belt"),
          Loc.Str(id.Value + "__desc", ModTranslation.Get("Ultimate transport for bulk materials, reaching 3600 units per minute."), "description of T6 u-shaped conveyor belt")),
        looseConveyorT5.SpeedPerTick,
        looseConveyorT5.TransportedProductsSpacing,
        Mafi.Base.Costs.Transports.LooseConveyorT3.MapToEntityCosts(registrator),
        looseConveyorT5.MaxQuantityPerTransportedProduct,
        looseConveyorT5.Graphics.UvShiftY + 2f,
        looseConveyorT5.Graphics.CrossSectionScale,
        looseConveyorT5.Graphics.CrossSectionRadius,
        customIconPath: BaseGameTransportIcon(Ids.Transports.LooseMaterialConveyorT3),
        customColor: TransportColors.LooseConveyorT6,
        targetSpeedPerTick: targetSpeed);
      registrator.PrototypesDb.Add(looseConveyorT6);
      looseConveyorT5.SetNextTier(looseConveyorT6);
    }

    // Research for tier 4 unlocks
    private void AddConveyorBeltsT4Research(ProtoRegistrator registrator) {
      // Node IDs are built from strings, and the tier V and VI nodes refer back to them by the
      // same strings.
      ResearchNodeProto.ID conveyorId = new ResearchNodeProto.ID("ConveyorBeltsT4");
      // Costs twice the base conveyor III research; requires the microchip production II node and
      // unlocks pipe V plus the tier IV flat and loose conveyors. It is placed at column 148, row
      // 12 of the research grid.
      registrator.ResearchNodeProtoBuilder.Start(ModTranslation.Get("Conveyor Belts IV"), conveyorId, ResearchCosts.ConveyorBeltsT3 * 2, "title of a research node in the research tree")
        .Description(ModTranslation.Get("Research advanced conveyor technology, unlocking Flat Conveyor IV, U-shape Conveyor IV, and Pipe V."), "description of a research node in the research tree")
        .AddRequiredProto(Ids.Research.MicrochipProduction2)
        .AddTransportToUnlock(new StaticEntityProto.ID("PipeT5"))
        .AddTransportToUnlock(AdvancedConveyorIds.Transports.FlatConveyorT4)
        .AddTransportToUnlock(AdvancedConveyorIds.Transports.LooseMaterialConveyorT4)
        .SetGridPosition(new Vector2i(148, 12))
        .BuildAndAdd();
    }

    // Tier 5: requires CBT4, unlocks Flat V and Loose V
    private void AddConveyorBeltsT5Research(ProtoRegistrator registrator) {
      // Costs three times the conveyor III research, requires the tier IV node by its string ID,
      // and sits at row 24 of the same column.
      ResearchNodeProto.ID t5Id = new ResearchNodeProto.ID("ConveyorBeltsT5");
      registrator.ResearchNodeProtoBuilder.Start(ModTranslation.Get("Conveyor Belts V"), t5Id, ResearchCosts.ConveyorBeltsT3 * 3, "title of a research node in the research tree")
        .Description(ModTranslation.Get("Research high-speed conveyor technology, unlocking Flat Conveyor V and U-shape Conveyor V."), "description of a research node in the research tree")
        .AddRequiredProto(new ResearchNodeProto.ID("ConveyorBeltsT4"))
        .AddTransportToUnlock(AdvancedConveyorIds.Transports.FlatConveyorT5)
        .AddTransportToUnlock(AdvancedConveyorIds.Transports.LooseMaterialConveyorT5)
        .SetGridPosition(new Vector2i(148, 24))
        .BuildAndAdd();
    }

    // Tier 6: requires CBT5, unlocks Pipe VI and Flat/Loose VI (3600 UPM)
    private void AddConveyorBeltsT6Research(ProtoRegistrator registrator) {
      // Costs four times the conveyor III research, requires the tier V node, and unlocks pipe VI
      // plus the tier VI flat and loose conveyors at row 32.
      ResearchNodeProto.ID t6Id = new ResearchNodeProto.ID("ConveyorBeltsT6");
      registrator.ResearchNodeProtoBuilder.Start(ModTranslation.Get("Conveyor Belts VI"), t6Id, ResearchCosts.ConveyorBeltsT3 * 4, "title of a research node in the research tree")
        .Description(ModTranslation.Get("Research ultimate conveyor technology, unlocking Pipe VI, Flat Conveyor VI, and U-shape Conveyor VI."), "description of a research node in the research tree")
        .AddRequiredProto(new ResearchNodeProto.ID("ConveyorBeltsT5"))
        .AddTransportToUnlock(new StaticEntityProto.ID("PipeT6"))
        .AddTransportToUnlock(AdvancedConveyorIds.Transports.FlatConveyorT6)
        .AddTransportToUnlock(AdvancedConveyorIds.Transports.LooseMaterialConveyorT6)
        .SetGridPosition(new Vector2i(148, 32))
        .BuildAndAdd();
    }

    /// <summary>
    /// Builds channel tiers 2 and 3 from the base molten metal channel, scaling speed, spacing and
    /// quantity by the tier number. Since speed and spacing scale together, the gain in throughput
    /// comes from the larger quantity per product.
    /// </summary>
    private void AddMoltenMetalChannelTiers(ProtoRegistrator registrator) {
      // Both new tiers derive from this base prototype, not from each other.
      TransportProto t1 = registrator.PrototypesDb.GetOrThrow<TransportProto>(Ids.Transports.MoltenMetalChannel);
      float baseSpeedF32 = t1.SpeedPerTick.Value.ToFloat();
      float baseSpacingF32 = t1.TransportedProductsSpacing.Value.ToFloat();
      Quantity baseQuantity = t1.MaxQuantityPerTransportedProduct;

      // Tier 2: 2x speed, 2x spacing, 2x quantity
      StaticEntityProto.ID idT2 = new StaticEntityProto.ID("MoltenMetalChannelT2");
      // The graphics use a UV shift of 0 and a scale and radius of 1 rather than the source's
      // values. For example, a base quantity of 2 would request 4, which is above the limit of 3,
      // so the prototype is built with 3 and patched back to 4.
      TransportProto t2 = ExtendTransport(
        t1,
        idT2,
        Proto.CreateStrFromLocalized(idT2,
          t1.Strings.Name.AppendRomanNumeral(2),
          Loc.Str("MoltenMetalChannelT2__desc", ModTranslation.Get("Advanced channel with 100% higher throughput."), "description of T2 molten channel")),
        (baseSpeedF32 * 2f).Tiles(),
        (baseSpacingF32 * 2f).Tiles(),
        t1.Costs,
        (baseQuantity.Value * 2).Quantity(),
        0f,
        1f,
        1f,
        customIconPath: BaseGameTransportIcon(Ids.Transports.MoltenMetalChannel),
        customColor: TransportColors.MoltenChannelT2);

      StaticEntityProto.ID idT3 = new StaticEntityProto.ID("MoltenMetalChannelT3");
      // Tier 3 triples the base values, so any base quantity of 2 or more goes through the
      // cap-then-patch path.
      TransportProto t3 = ExtendTransport(
        t1,
        idT3,
        Proto.CreateStrFromLocalized(idT3,
          t1.Strings.Name.AppendRomanNumeral(3),
          Loc.Str("MoltenMetalChannelT3__desc", ModTranslation.Get("Advanced channel with 200% higher throughput."), "description of T3 molten channel")),
        (baseSpeedF32 * 3f).Tiles(),
        (baseSpacingF32 * 3f).Tiles(),
        t1.Costs,
        (baseQuantity.Value * 3).Quantity(),
        0f,
        1f,
        1f,
        customIconPath: BaseGameTransportIcon(Ids.Transports.MoltenMetalChannel),
        customColor: TransportColors.MoltenChannelT3);

      // Both tiers are added only after both are built.
      registrator.PrototypesDb.Add(t2);
      registrator.PrototypesDb.Add(t3);

      // Chains base to 2 and 2 to 3, so upgrading steps through the tiers in order.
      t1.SetNextTier(t2);
      t2.SetNextTier(t3);
    }

    /// <summary>
    /// Builds a new TransportProto that keeps the source's placement, ports, electricity cost,
    /// construction data and most graphics, but uses the given id, strings, speed, spacing, costs,
    /// capacity and cross-section values. The optional parameters control the icon, color
    /// registration, coloring mode, and a speed that is written in after construction.
    /// </summary>
    private static TransportProto ExtendTransport(
      TransportProto source,
      StaticEntityProto.ID id,
      Proto.Str strings,
      RelTile1f speedPerTick,
      RelTile1f transportedProductsSpacing,
      EntityCosts costs,
      Quantity maxQuantityPerTransportedProduct,
      float uvShiftY,
      float crossSectionScale,
      float crossSectionRadius,
      Option<string>? customIconPath = null,
      ColorRgba? customColor = null,
      bool accentOnly = false,
      RelTile1f? targetSpeedPerTick = null) {
      // With accentOnly, the source's per-product coloring flag is kept. Otherwise the flag stays
      // on only when no custom color is given and the source already had it on.
      bool usePerProductColoring = accentOnly
        ? source.Graphics.UsePerProductColoring
        : customColor == null && source.Graphics.UsePerProductColoring;
      // Rebuilds the graphics from the source, replacing only the UV shift, the cross-section
      // radius and scale, the coloring flag, and the icon path. A null customIconPath becomes the
      // default Option value.
      TransportProto.Gfx gfx = new TransportProto.Gfx(
        source.Graphics.CrossSectionLods,
        source.Graphics.RenderProducts,
        source.Graphics.MaterialPath,
        source.Graphics.TransportUvLength,
        source.Graphics.RenderTransportedProducts,
        source.Graphics.SoundOnBuildPrefabPath,
        source.Graphics.FlowIndicator,
        source.Graphics.VerticalConnectorPrefabPath,
        source.Graphics.PillarAttachments,
        uvShiftY,
        source.Graphics.InstancedRenderingData,
        crossSectionRadius,
        crossSectionScale,
        usePerProductColoring,
        customIconPath.GetValueOrDefault(),
        true,
        int.MaxValue,
        source.Graphics.Categories,
        false);

      // Clamp transport capacity to safe maximum to prevent runtime overflow.
      Quantity safeQuantity = maxQuantityPerTransportedProduct;
      // wasCapped records that the constructor got a smaller value than requested, so the
      // requested one is restored afterwards.
      bool wasCapped = false;
      // Any request above 3 is built with exactly 3; requests of 3 or less pass through unchanged.
      if (maxQuantityPerTransportedProduct.Value > 3) {
        safeQuantity = 3.Quantity();
        wasCapped = true;
      }

      // The speed patch runs only when a target is given and it differs from the speed passed to
      // the constructor.
      bool hadSpeedOverride = false;
      if (targetSpeedPerTick != null && speedPerTick.Equals(targetSpeedPerTick.Value) == false) {
        hadSpeedOverride = true;
      }

      // Built with the capped quantity; derived fields that depend on it are corrected by the
      // patch below.
      TransportProto result = new TransportProto(id,
        strings,
        source.SurfaceRelativeHeight,
        safeQuantity,
        transportedProductsSpacing,
        speedPerTick,
        source.ZStepLength,
        source.NeedsPillarsAtGround,
        source.CanBeBuried,
        source.TileSurfaceWhenOnGround,
        source.MaxPillarSupportRadius,
        source.PortsShape,
        source.BaseElectricityCost,
        source.CornersSharpnessPercent,
        source.AllowMixedProducts,
        source.IsBuildable,
        costs,
        source.ConstructionDurationPerProduct,
        gfx);

      // If we capped quantities, patch the transport's internal state
      if (wasCapped) {
        // Passes the original request, not the capped value, so the stored quantity and throughput
        // end up matching the request. For example, a request of 6 is built as 3 and rewritten to
        // 6.
        PatchTransportQuantities(result, maxQuantityPerTransportedProduct);
      }

      // If we allowed speed override (e.g., for conveyors with spacing/speed mismatch)
      if (hadSpeedOverride && targetSpeedPerTick != null) {
        // Runs after the quantity patch. Because it reads the throughput fields that step may have
        // just rewritten, it doubles the patched values.
        PatchTransportSpeed(result, targetSpeedPerTick.Value);
      }

      // Register custom color for the renderer to use
      if (customColor != null) {
        // Keyed by the ID string, so the renderer can find the color per transport.
        ColorRegistry.RegisterTransportColor(id.Value, customColor.Value, accentOnly);
      }

      // The caller still has to add the result to the database and link the tiers.
      return result;
    }

    /// <summary>
    /// Patches a TransportProto's internal quantity fields to handle capped quantities.
    /// Updates MaxQuantityPerTransportedProduct, ThroughputPerTick, and ThroughputPer60.
    /// </summary>
    private static void PatchTransportQuantities(TransportProto transport, Quantity targetQuantity) {
      // Any reflection failure is logged and swallowed, so registration goes on with whatever
      // values were already written.
      try {
        var type = typeof(TransportProto);
        
        // Patch MaxQuantityPerTransportedProduct
        var maxQtyField = type.GetField("MaxQuantityPerTransportedProduct", BindingFlags.Public | BindingFlags.Instance);
        // A field that cannot be found is skipped without notice, in each step below.
        if (maxQtyField != null) {
          SetReadOnlyField(maxQtyField, transport, targetQuantity);
        }

        // Recalculate ThroughputPerTick using ProductSpacingWaypoints
        var waypointsField = type.GetField("ProductSpacingWaypoints", BindingFlags.Public | BindingFlags.Instance);
        // Both throughput values depend on the waypoint count, so both are recomputed only when
        // that field exists.
        if (waypointsField != null) {
          int spacingWaypoints = (int)waypointsField.GetValue(transport)!;
          // Quantity spread over the spacing waypoints; for example, 6 units over 4 waypoints
          // gives 1.5 per tick.
          PartialQuantity throughputPerTick = targetQuantity.AsPartial / spacingWaypoints;

          var throughputPerTickField = type.GetField("ThroughputPerTick", BindingFlags.Public | BindingFlags.Instance);
          if (throughputPerTickField != null) {
            SetReadOnlyField(throughputPerTickField, transport, throughputPerTick);
          }

          // Recalculate ThroughputPer60
          Quantity throughputPer60 = 60.Seconds().Ticks * targetQuantity / spacingWaypoints;
          var per60Field = type.GetField("ThroughputPer60", BindingFlags.Public | BindingFlags.Instance);
          if (per60Field != null) {
            SetReadOnlyField(per60Field, transport, throughputPer60);
          }
        }

        // Logged only when no exception occurred, even if some fields were skipped.
        Log.Info($"[CustomPipes] Patched transport '{transport.Id}' quantities to {targetQuantity}");
      } catch (Exception ex) {
        Log.Error($"[CustomPipes] Failed to patch transport quantities: {ex}");
      }
    }

    /// <summary>
    /// Patches a TransportProto's SpeedPerTick and derived speed fields (ThroughputPerTick, ThroughputPer60).
    /// </summary>
    private static void PatchTransportSpeed(TransportProto transport, RelTile1f targetSpeed) {
      // Like the quantity patch, exceptions are logged and not rethrown.
      try {
        var type = typeof(TransportProto);
        
        // Patch SpeedPerTick
        var speedField = type.GetField("SpeedPerTick", BindingFlags.Public | BindingFlags.Instance);
        if (speedField != null) {
          // Only SpeedPerTick takes the given target; the throughput fields below are scaled by a
          // fixed factor, whatever the target is.
          SetReadOnlyField(speedField, transport, targetSpeed);
        }

        // Recalculate ThroughputPerTick
        var throughputPerTickField = type.GetField("ThroughputPerTick", BindingFlags.Public | BindingFlags.Instance);
        if (throughputPerTickField != null) {
          // The throughput field's type is found at runtime, and its multiply operator is looked
          // up by reflection with an int argument.
          object currentThroughputPerTick = throughputPerTickField.GetValue(transport)!;
          // Find the type of ThroughputPerTick (likely PartialQuantity or RelTile)
          var currentThroughputPerTickType = currentThroughputPerTick.GetType();
          
          // Try to multiply by 2 (for conveyor scaling case)
          var multiplyMethod = currentThroughputPerTickType.GetMethod("op_Multiply", new[] { currentThroughputPerTickType, typeof(int) });
          if (multiplyMethod != null) {
            // A fixed factor of 2 is applied, matching the single caller, whose target is twice
            // the constructor speed.
            object? newThroughputPerTick = multiplyMethod.Invoke(null, new[] { currentThroughputPerTick, 2 });
            if (newThroughputPerTick != null) {
              SetReadOnlyField(throughputPerTickField, transport, newThroughputPerTick);
            }
          }
        }

        // Recalculate ThroughputPer60
        var per60Field = type.GetField("ThroughputPer60", BindingFlags.Public | BindingFlags.Instance);
        // The 60-second throughput gets the same doubling through its own type's multiply
        // operator; if that operator is missing, the value stays unchanged.
        if (per60Field != null) {
          object currentPer60 = per60Field.GetValue(transport)!;
          var currentPer60Type = currentPer60.GetType();
          
          var multiplyMethod = currentPer60Type.GetMethod("op_Multiply", new[] { currentPer60Type, typeof(int) });
          if (multiplyMethod != null) {
            object? newPer60 = multiplyMethod.Invoke(null, new[] { currentPer60, 2 });
            if (newPer60 != null) {
              SetReadOnlyField(per60Field, transport, newPer60);
            }
          }
        }

        // Logged whenever no exception occurred, even if a field or operator was not found.
        Log.Info($"[CustomPipes] Patched transport '{transport.Id}' speed to {targetSpeed}");
      } catch (Exception ex) {
        Log.Error($"[CustomPipes] Failed to patch transport speed: {ex}");
      }
    }

    /// <summary>
    /// Sets a field value even if it's marked as read-only.
    /// Works by clearing the initonly flag of the field.
    /// </summary>
    internal static void SetReadOnlyField(FieldInfo field, object instance, object value) {
      // The FieldInfo's private flag is cleared by reflection before writing; if that private
      // field does not exist, the null-conditional skips this step and SetValue is tried anyway.
      typeof(FieldInfo).GetField("_isInitOnly", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(field, false);
      field.SetValue(instance, value);
    }

    /// <summary>
    /// Returns the base-game transport icon path for a given transport ID.
    /// Proto IDs resolve to icon paths following Assets/Unity/Generated/Icons/Transport/{id}.png.
    /// </summary>
    private static Option<string> BaseGameTransportIcon(StaticEntityProto.ID id) {
      // Builds the path from the ID's string form; the string converts to Option<string> on
      // return.
      return $"Assets/Unity/Generated/Icons/Transport/{id.ToString()}.png";
    }
  }
}
