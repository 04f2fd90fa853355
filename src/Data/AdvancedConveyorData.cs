/*
 * Adds tier-4 and tier-5 flat (unit) and loose belts to the prototype database. Each registration
 * method looks up the tier below, copies most of its physical and graphics settings, and supplies
 * its own speed, electricity, capacity, width, localized name and description, costs and icon. The
 * new prototype is then added to the database, given a transport color, and linked as the next
 * tier of its predecessor. The tier-5 methods look up the tier-4 prototypes by id, so they depend
 * on the tier-4 methods having run first. The four Gfx helpers rebuild the source graphics with a
 * fixed material path, icon path and the given toolbar categories.
 */
using Mafi;
using Mafi.Core;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Prototypes;
using Mafi.Core.Mods;
using Mafi.Core.Entities.Static;
using Mafi.Base;
using Mafi.Core.Products;
using Mafi.Core.Ports.Io;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Localization;
using static Mafi.Base.Costs.Transports;

namespace CustomPipes.Data
{
    /// <summary>
    /// Registers advanced conveyor belt tiers:
    /// Tier 4: 平板传送带-IV / 散料传送带-IV (speed: 2.9 tiles/sec)
    /// Tier 5: 平板传送带-V / 散料传送带-V (speed: 5.8 tiles/sec)
    /// </summary>
    internal class AdvancedConveyorData : IModData
    {
        /// <summary>
        /// Order matters here: each tier-5 method calls GetOrThrow on a tier-4 id, so running a
        /// tier-5 call before its tier-4 counterpart would throw and stop registration.
        /// </summary>
        public void RegisterData(ProtoRegistrator registrator)
        {
            Log.Info("AdvancedConveyorData: 注册4级传送带");
            // The flat and loose chains do not read each other's prototypes; only the tier order
            // within one belt type is required.
            RegisterFlatConveyorT4(registrator);
            RegisterLooseMaterialConveyorT4(registrator);

            Log.Info("AdvancedConveyorData: 注册5级传送带");
            RegisterFlatConveyorT5(registrator);
            RegisterLooseMaterialConveyorT5(registrator);
        }

        /// <summary>
        /// The tier-3 flat conveyor must already be in the database, because GetOrThrow throws when
        /// the id is missing. That also aborts every registration call that follows in
        /// RegisterData.
        /// </summary>
        private void RegisterFlatConveyorT4(ProtoRegistrator registrator)
        {
            // Get prototypes from database
            var protosDb = registrator.PrototypesDb;

            // Get parent conveyor to inherit all properties from (FlatConveyorT3)
            var previousTier = protosDb.GetOrThrow<TransportProto>(Ids.Transports.FlatConveyorT3);
            // The port shape is fetched by its own id rather than taken from previousTier, so the new
            // belt connects to the same ports as the base flat conveyors.
            var ioPortShape = protosDb.GetOrThrow<IoPortShapeProto>(Ids.IoPortShapes.FlatConveyor);

            // Toolbar entries for the flat-transport category, handed to CreateFlatConveyorGfx so
            // the new belt is placed under that category.
            var categories = registrator.GetCategoriesProtos(Ids.ToolbarCategories.Transports_Flat);

            // Tier 4 配置:
            // 速度: 2.9 tiles/sec
            // 电力: T3电力 * 1.5 向上取整
            var speed = RelTile1f.FromTilesPerSecond(2.9);
            // Power is the tier-3 base times 1.5, converted to Fix32 and rounded up to a whole
            // number. For example, a base of 10 gives 15, and a base of 11 gives 16.5, which
            // rounds to 17.
            var electricity = new Electricity((Costs.Transports.ConveyorT3ElectricityPer100.Value * 1.5f).ToFix32().ToIntCeiled());

            // Localization with ModTranslation
            LocStr flatT4Name = Loc.Str(
                $"{AdvancedConveyorIds.Transports.FlatConveyorT4.Value}__name",
                ModTranslation.Get("Flat Conveyor IV"),
                "unit product conveyor belt");
            // Both keys are the id string with a "__name" or "__desc" suffix, so each tier gets
            // its own localization keys. Renaming the id changes the keys.
            LocStr flatT4Desc = Loc.Str(
                $"{AdvancedConveyorIds.Transports.FlatConveyorT4.Value}__desc",
                ModTranslation.Get("Conveys unit products or finished goods, can carry multiple product types simultaneously."),
                "description of flat conveyor belt");

            // Create Tier 4 prototype
            var flatConveyorT4 = new TransportProto(
                AdvancedConveyorIds.Transports.FlatConveyorT4,
                Proto.CreateStrFromLocalized(AdvancedConveyorIds.Transports.FlatConveyorT4, flatT4Name, flatT4Desc),
                previousTier.SurfaceRelativeHeight,
                capacity: 3.Quantity(),
                width: 0.58.Tiles(),
                speed,  // 使用新速度
                previousTier.ZStepLength,
                previousTier.NeedsPillarsAtGround,
                previousTier.CanBeBuried,
                previousTier.TileSurfaceWhenOnGround,
                maxPillarSupportRadius: previousTier.MaxPillarSupportRadius,
                ioPortShapeProto: ioPortShape,
                nominallyWorkingElectricityConsumption: electricity,  // 使用新电力
                cornersSharpnessPercent: previousTier.CornersSharpnessPercent,
                allowMixedProducts: previousTier.AllowMixedProducts,
                isBuildable: previousTier.IsBuildable,
                FlatConveyorT3.MapToEntityCosts(registrator),
                previousTier.ConstructionDurationPerProduct,
                CreateFlatConveyorGfx(previousTier, categories)
            );
            // The prototype added here takes capacity 3 and width 0.58 as literals rather than
            // from previousTier. Its construction costs come from the tier-3 flat cost definition
            // through the static import of Costs.Transports.
            protosDb.Add(flatConveyorT4, false);
            // The color is registered under the id's string Value, the same string the
            // localization keys are built from.
            ColorRegistry.RegisterTransportColor(AdvancedConveyorIds.Transports.FlatConveyorT4.Value, TransportColors.FlatConveyorT4);
            // Sets the new tier-4 prototype as tier 3's next tier. RegisterFlatConveyorT5 repeats
            // this step with tier 4 as the predecessor, giving a T3, T4, T5 sequence for flat
            // belts.
            previousTier.SetNextTier(flatConveyorT4, true);

            // This line is reached only if the lookups, Add, color registration and tier link
            // above all completed without throwing.
            Log.Info($"AdvancedConveyorData: 4级平板传送带注册完成");
        }

        /// <summary>
        /// Follows RegisterFlatConveyorT4 for loose belts, with the same speed, power factor,
        /// capacity and width. It differs in the parent tier, port shape, toolbar category, cost
        /// source, color and Gfx helper.
        /// </summary>
        private void RegisterLooseMaterialConveyorT4(ProtoRegistrator registrator)
        {
            // Get prototypes from database
            var protosDb = registrator.PrototypesDb;
            // Throws if the tier-3 loose conveyor is not registered yet, the same way the flat
            // lookup does.
            var previousTier = protosDb.GetOrThrow<TransportProto>(Ids.Transports.LooseMaterialConveyorT3);
            // The port shape is fetched by its own id rather than read from previousTier, so the
            // new belt keeps the loose conveyor port shape.
            var ioPortShape = protosDb.GetOrThrow<IoPortShapeProto>(Ids.IoPortShapes.LooseMaterialConveyor);
            // Loose-transport toolbar category, used only by CreateLooseConveyorGfx.
            var categories = registrator.GetCategoriesProtos(Ids.ToolbarCategories.Transports_Loose);

            // Tier 4 配置 (与平板传送带相同)
            var speed = RelTile1f.FromTilesPerSecond(2.9);
            // Uses the same tier-3 base and 1.5 factor as the flat tier 4, so both tier-4 belts
            // have identical nominal power.
            var electricity = new Electricity((Costs.Transports.ConveyorT3ElectricityPer100.Value * 1.5f).ToFix32().ToIntCeiled());

            // Localization with ModTranslation
            LocStr looseT4Name = Loc.Str(
                $"{AdvancedConveyorIds.Transports.LooseMaterialConveyorT4.Value}__name",
                ModTranslation.Get("Loose Conveyor IV"),
                "bulk material conveyor belt");
            // Keys are derived from the loose tier-4 id, so they never collide with the flat
            // tier-4 keys.
            LocStr looseT4Desc = Loc.Str(
                $"{AdvancedConveyorIds.Transports.LooseMaterialConveyorT4.Value}__desc",
                ModTranslation.Get("Transports bulk materials. Can load multiple types of goods simultaneously."),
                "description of u-shaped conveyor belt");

            // Create Tier 4 prototype
            var looseConveyorT4 = new TransportProto(
                AdvancedConveyorIds.Transports.LooseMaterialConveyorT4,
                Proto.CreateStrFromLocalized(AdvancedConveyorIds.Transports.LooseMaterialConveyorT4, looseT4Name, looseT4Desc),
                previousTier.SurfaceRelativeHeight,
                capacity: 3.Quantity(),
                width: 0.58.Tiles(),
                speed,  // 使用新速度
                previousTier.ZStepLength,
                previousTier.NeedsPillarsAtGround,
                previousTier.CanBeBuried,
                previousTier.TileSurfaceWhenOnGround,
                maxPillarSupportRadius: previousTier.MaxPillarSupportRadius,
                ioPortShapeProto: ioPortShape,
                nominallyWorkingElectricityConsumption: electricity,  // 使用新电力
                cornersSharpnessPercent: previousTier.CornersSharpnessPercent,
                allowMixedProducts: previousTier.AllowMixedProducts,
                isBuildable: previousTier.IsBuildable,
                LooseConveyorT3.MapToEntityCosts(registrator),
                previousTier.ConstructionDurationPerProduct,
                CreateLooseConveyorGfx(previousTier, categories)
            );
            // Capacity, width and costs follow the same pattern as flat tier 4, except that costs
            // are mapped from the tier-3 loose definition.
            protosDb.Add(looseConveyorT4, false);
            ColorRegistry.RegisterTransportColor(AdvancedConveyorIds.Transports.LooseMaterialConveyorT4.Value, TransportColors.LooseConveyorT4);
            // Links loose tier 3 to this tier-4 prototype, which RegisterLooseMaterialConveyorT5
            // later looks up by id.
            previousTier.SetNextTier(looseConveyorT4, true);

            Log.Info($"AdvancedConveyorData: 4级散料传送带注册完成");
        }

        /// <summary>
        /// Here previousTier is the tier-4 prototype registered above, so the inherited properties
        /// reach tier 5 through tier 4 rather than straight from tier 3.
        /// </summary>
        private void RegisterFlatConveyorT5(ProtoRegistrator registrator)
        {
            // Tier 5 配置:
            // 速度: 5.8 tiles/sec (Tier4的2倍)
            // 电力: T3电力 * 2.2 向上取整
            var speed = RelTile1f.FromTilesPerSecond(5.8);

            // Get prototypes from database
            ProtosDb protosDb = registrator.PrototypesDb;
            // 直接从数据库获取Tier4的平板传送带
            var previousTier = protosDb.GetOrThrow<TransportProto>(AdvancedConveyorIds.Transports.FlatConveyorT4);
            // Looked up by id again instead of taken from the tier-4 prototype, so both tiers
            // resolve the same base flat port shape.
            var ioPortShape = protosDb.GetOrThrow<IoPortShapeProto>(Ids.IoPortShapes.FlatConveyor);
            var categories = registrator.GetCategoriesProtos(Ids.ToolbarCategories.Transports_Flat);

            // The 2.2 factor is applied to the tier-3 base, not to tier 4's power. A base of 10
            // gives 22 here against 15 for tier 4, and a base of 11 gives 24.2, which rounds to
            // 25.
            var electricity = new Electricity((Costs.Transports.ConveyorT3ElectricityPer100.Value * 2.2f).ToFix32().ToIntCeiled());

            // Localization with ModTranslation
            LocStr flatT5Name = Loc.Str(
                $"{AdvancedConveyorIds.Transports.FlatConveyorT5.Value}__name",
                ModTranslation.Get("Flat Conveyor V"),
                "high-speed unit product conveyor belt");
            // Unlike the name, the description's third argument is the same string that tier 4
            // passes.
            LocStr flatT5Desc = Loc.Str(
                $"{AdvancedConveyorIds.Transports.FlatConveyorT5.Value}__desc",
                ModTranslation.Get("High-speed conveyor for unit products or finished goods, can carry multiple product types simultaneously."),
                "description of flat conveyor belt");

            // Create Tier 5 prototype
            var flatConveyorT5 = new TransportProto(
                AdvancedConveyorIds.Transports.FlatConveyorT5,
                Proto.CreateStrFromLocalized(AdvancedConveyorIds.Transports.FlatConveyorT5, flatT5Name, flatT5Desc),
                previousTier.SurfaceRelativeHeight,
                capacity: 3.Quantity(),
                width: 0.58.Tiles(),
                speed,  // 使用新速度
                previousTier.ZStepLength,
                previousTier.NeedsPillarsAtGround,
                previousTier.CanBeBuried,
                previousTier.TileSurfaceWhenOnGround,
                maxPillarSupportRadius: previousTier.MaxPillarSupportRadius,
                ioPortShapeProto: ioPortShape,
                nominallyWorkingElectricityConsumption: electricity,  // 使用新电力
                cornersSharpnessPercent: previousTier.CornersSharpnessPercent,
                allowMixedProducts: previousTier.AllowMixedProducts,
                isBuildable: previousTier.IsBuildable,
                FlatConveyorT3.MapToEntityCosts(registrator),
                previousTier.ConstructionDurationPerProduct,
                CreateFlatConveyorT5Gfx(previousTier, categories)
            );
            // Capacity, width and the tier-3 flat costs are the same values tier 4 uses; only
            // speed, power, texts and the color entry differ.
            protosDb.Add(flatConveyorT5, false);
            ColorRegistry.RegisterTransportColor(AdvancedConveyorIds.Transports.FlatConveyorT5.Value, TransportColors.FlatConveyorT5);
            // Because previousTier is tier 4 here, this extends the chain started in
            // RegisterFlatConveyorT4 instead of linking back to tier 3.
            previousTier.SetNextTier(flatConveyorT5, true);

            Log.Info($"AdvancedConveyorData: 5级平板传送带注册完成");
        }

        /// <summary>
        /// Loose version of RegisterFlatConveyorT5. It reads the loose tier-4 prototype, so
        /// RegisterLooseMaterialConveyorT4 must have added it first.
        /// </summary>
        private void RegisterLooseMaterialConveyorT5(ProtoRegistrator registrator)
        {
            // Twice the tier-4 speed of 2.9 tiles per second, matching the flat tier 5.
            var speed = RelTile1f.FromTilesPerSecond(5.8);

            // 直接从数据库获取Tier4的散料传送带
            ProtosDb protosDb = registrator.PrototypesDb;
            // GetOrThrow throws here if the tier-4 loose belt was never added, for example if the
            // calls in RegisterData were reordered.
            var previousTier = protosDb.GetOrThrow<TransportProto>(AdvancedConveyorIds.Transports.LooseMaterialConveyorT4);
            var ioPortShape = protosDb.GetOrThrow<IoPortShapeProto>(Ids.IoPortShapes.LooseMaterialConveyor);
            var categories = registrator.GetCategoriesProtos(Ids.ToolbarCategories.Transports_Loose);

            // Same tier-3 base and 2.2 factor as flat tier 5, so both tier-5 belts have identical
            // nominal power.
            var electricity = new Electricity((Costs.Transports.ConveyorT3ElectricityPer100.Value * 2.2f).ToFix32().ToIntCeiled());

            // Localization with ModTranslation
            LocStr looseT5Name = Loc.Str(
                $"{AdvancedConveyorIds.Transports.LooseMaterialConveyorT5.Value}__name",
                ModTranslation.Get("Loose Conveyor V"),
                "high-speed bulk material conveyor belt");
            LocStr looseT5Desc = Loc.Str(
                $"{AdvancedConveyorIds.Transports.LooseMaterialConveyorT5.Value}__desc",
                ModTranslation.Get("High-speed transport for bulk materials. Can load multiple types of goods simultaneously."),
                "description of u-shaped conveyor belt");

            // Create Tier 5 prototype
            var looseConveyorT5 = new TransportProto(
                AdvancedConveyorIds.Transports.LooseMaterialConveyorT5,
                Proto.CreateStrFromLocalized(AdvancedConveyorIds.Transports.LooseMaterialConveyorT5, looseT5Name, looseT5Desc),
                previousTier.SurfaceRelativeHeight,
                capacity: 3.Quantity(),
                width: 0.58.Tiles(),
                speed,  // 使用新速度
                previousTier.ZStepLength,
                previousTier.NeedsPillarsAtGround,
                previousTier.CanBeBuried,
                previousTier.TileSurfaceWhenOnGround,
                maxPillarSupportRadius: previousTier.MaxPillarSupportRadius,
                ioPortShapeProto: ioPortShape,
                nominallyWorkingElectricityConsumption: electricity,  // 使用新电力
                cornersSharpnessPercent: previousTier.CornersSharpnessPercent,
                allowMixedProducts: previousTier.AllowMixedProducts,
                isBuildable: previousTier.IsBuildable,
                LooseConveyorT3.MapToEntityCosts(registrator),
                previousTier.ConstructionDurationPerProduct,
                CreateLooseConveyorT5Gfx(previousTier, categories)
            );
            // Costs still come from the tier-3 loose definition, as they do for loose tier 4.
            protosDb.Add(looseConveyorT5, false);
            ColorRegistry.RegisterTransportColor(AdvancedConveyorIds.Transports.LooseMaterialConveyorT5.Value, TransportColors.LooseConveyorT5);
            // Completes the loose T3, T4, T5 sequence, parallel to the flat chain.
            previousTier.SetNextTier(looseConveyorT5, true);

            Log.Info($"AdvancedConveyorData: 5级散料传送带注册完成");
        }

        /// <summary>
        /// Every argument except the material path, icon path, categories and the trailing false is
        /// copied from source.Graphics, in positional order. The order must therefore match the
        /// TransportProto.Gfx constructor exactly. Tier 5 passes the tier-4 prototype as source, so
        /// the copied values reach tier 5 through this helper's output.
        /// </summary>
        private TransportProto.Gfx CreateFlatConveyorGfx(TransportProto source, ImmutableArray<ToolbarEntryData> categories)
        {
            // Tier 4 - 使用 FlatConveyorT4.png
            return new TransportProto.Gfx(
                source.Graphics.CrossSectionLods,
                source.Graphics.RenderProducts,
                "Assets/Base/Transports/ConveyorUnit/ConveyorUnit.mat",
                source.Graphics.TransportUvLength,
                source.Graphics.RenderTransportedProducts,
                source.Graphics.SoundOnBuildPrefabPath,
                source.Graphics.FlowIndicator,
                source.Graphics.VerticalConnectorPrefabPath,
                source.Graphics.PillarAttachments,
                source.Graphics.UvShiftY,
                source.Graphics.InstancedRenderingData,
                source.Graphics.CrossSectionRadius,
                source.Graphics.CrossSectionScale,
                source.Graphics.UsePerProductColoring,
                Option<string>.Some("Assets/Logistics/Transports/FlatConveyorT4.png"),
                source.Graphics.UseInstancedRendering,
                source.Graphics.MaxRenderedLod,
                categories,
                false
            );
        }

        /// <summary>
        /// Loose counterpart of CreateFlatConveyorGfx, with the loose material path and the tier-4
        /// loose icon. The other fields are copied from source the same way.
        /// </summary>
        private TransportProto.Gfx CreateLooseConveyorGfx(TransportProto source, ImmutableArray<ToolbarEntryData> categories)
        {
            return new TransportProto.Gfx(
                source.Graphics.CrossSectionLods,
                source.Graphics.RenderProducts,
                "Assets/Base/Transports/ConveyorLoose/ConveyorLoose.mat",
                source.Graphics.TransportUvLength,
                source.Graphics.RenderTransportedProducts,
                source.Graphics.SoundOnBuildPrefabPath,
                source.Graphics.FlowIndicator,
                source.Graphics.VerticalConnectorPrefabPath,
                source.Graphics.PillarAttachments,
                source.Graphics.UvShiftY,
                source.Graphics.InstancedRenderingData,
                source.Graphics.CrossSectionRadius,
                source.Graphics.CrossSectionScale,
                source.Graphics.UsePerProductColoring,
                Option<string>.Some("Assets/Logistics/Transports/LooseConveyorT4.png"),
                source.Graphics.UseInstancedRendering,
                source.Graphics.MaxRenderedLod,
                categories,
                false
            );
        }

        /// <summary>
        /// 创建Tier5平板传送带GFX - 使用T4纹理
        /// </summary>
        private TransportProto.Gfx CreateFlatConveyorT5Gfx(TransportProto source, ImmutableArray<ToolbarEntryData> categories)
        {
            // Tier 5 - 使用 FlatConveyorT4.png
            return new TransportProto.Gfx(
                source.Graphics.CrossSectionLods,
                source.Graphics.RenderProducts,
                "Assets/Base/Transports/ConveyorUnit/ConveyorUnit.mat",
                source.Graphics.TransportUvLength,
                source.Graphics.RenderTransportedProducts,
                source.Graphics.SoundOnBuildPrefabPath,
                source.Graphics.FlowIndicator,
                source.Graphics.VerticalConnectorPrefabPath,
                source.Graphics.PillarAttachments,
                source.Graphics.UvShiftY,
                source.Graphics.InstancedRenderingData,
                source.Graphics.CrossSectionRadius,
                source.Graphics.CrossSectionScale,
                source.Graphics.UsePerProductColoring,
                Option<string>.Some("Assets/Logistics/Transports/FlatConveyorT4.png"),
                source.Graphics.UseInstancedRendering,
                source.Graphics.MaxRenderedLod,
                categories,
                false
            );
        }

        /// <summary>
        /// 创建Tier5散料传送带GFX - 使用T4纹理
        /// </summary>
        private TransportProto.Gfx CreateLooseConveyorT5Gfx(TransportProto source, ImmutableArray<ToolbarEntryData> categories)
        {
            // For the same source, this produces the same arguments as CreateLooseConveyorGfx. A
            // change to one helper's argument list has to be repeated in the other, or the two
            // tiers will build different graphics.
            return new TransportProto.Gfx(
                source.Graphics.CrossSectionLods,
                source.Graphics.RenderProducts,
                "Assets/Base/Transports/ConveyorLoose/ConveyorLoose.mat",
                source.Graphics.TransportUvLength,
                source.Graphics.RenderTransportedProducts,
                source.Graphics.SoundOnBuildPrefabPath,
                source.Graphics.FlowIndicator,
                source.Graphics.VerticalConnectorPrefabPath,
                source.Graphics.PillarAttachments,
                source.Graphics.UvShiftY,
                source.Graphics.InstancedRenderingData,
                source.Graphics.CrossSectionRadius,
                source.Graphics.CrossSectionScale,
                source.Graphics.UsePerProductColoring,
                Option<string>.Some("Assets/Logistics/Transports/LooseConveyorT4.png"),
                source.Graphics.UseInstancedRendering,
                source.Graphics.MaxRenderedLod,
                categories,
                false
            );
        }
    }
}
