// Plays the host game's part: registers the game's own data, loads the mod as the game does, and
// builds and shows a few transports, all against the stand-ins in stubs/.
using System;
using System.Linq;
using CustomPipes;
using Mafi;
using Mafi.Base;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Unity;
using Mafi.Unity.Factory.Transports;
using Mafi.Unity.InstancedRendering;

var protosDb = new ProtosDb();
var registrator = new ProtoRegistrator(protosDb);
registrator.RegisterData<BaseData>();
var baseTransports = protosDb.All<TransportProto>().ToList();
TransportProto transport(string id) => protosDb.GetOrThrow<TransportProto>(new StaticEntityProto.ID(id));

IMod mod = new CustomPipesMod(new ModManifest());
mod.EarlyInit(new DependencyResolver());
mod.RegisterPrototypes(registrator);
mod.RegisterDependencies(new DependencyResolverBuilder(), protosDb, gameWasLoaded: true);
// The saved game's transports come back without their constructor, in the game's colours.
var saved = new[] { Transport.RestoreFromSave(transport("FlatConveyorT5"), Transport.GAME_COLOR), Transport.RestoreFromSave(transport("PipeT6"), Transport.GAME_COLOR) };
mod.Initialize(new DependencyResolver(new EntitiesManager(saved)), gameWasLoaded: true);

Console.WriteLine("\nTransports of the mod:");
foreach (var proto in protosDb.All<TransportProto>().Except(baseTransports))
{
	Console.WriteLine($"  {proto.Id,-24} {proto.Strings.Name,-24} {proto.SpeedPerTick.Value.ToFloat() * Duration.TICKS_PER_SECOND,5:0.##} tiles/s, "
		+ $"{proto.MaxQuantityPerTransportedProduct} a product, {proto.ThroughputPer60}/min, power {proto.BaseElectricityCost.Value}, "
		+ $"next tier: {proto.NextTier?.Id.Value ?? "-"}");
}
Console.WriteLine("Research:");
foreach (var node in protosDb.All<ResearchNodeProto>().Where(n => n.Cost > 0 && n.RequiredProtos.Count > 0))
{
	Console.WriteLine($"  {node.Strings.Name} (cost {node.Cost}) needs {string.Join(", ", node.RequiredProtos)}, "
		+ $"unlocks {string.Join(", ", node.TransportsToUnlock)}");
}

// A player builds transports, the game recolours one, and the view shows one.
var built = new[] { "FlatConveyorT6", "LooseMaterialConveyorT4", "PipeT5", "MoltenMetalChannelT3", "FlatConveyorT3" }
	.Select(id => new Transport(transport(id))).ToList();
built[0].OnCarriedProductsChanged();
Console.WriteLine("Colours (main / accent):");
foreach (var entity in saved.Concat(built))
{
	Console.WriteLine($"  {entity.Prototype.Id,-24} {entity.TransportColor} / {entity.TransportAccentColor}");
}
var view = new TransportMb();
view.Initialize(built[0], new ProductsRenderer(), new Mafi.Core.Products.ProductsSlimIdManager(), new AssetsDb());
Console.WriteLine($"View of {built[0].Prototype.Id}: {view.PipeColor} / {view.PipeAccentColor}, dirty: {view.ArePipeColorsDirty}");
mod.Dispose();
