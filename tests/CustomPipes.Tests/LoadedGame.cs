using System;
using System.IO;
using CustomPipes;
using Mafi;
using Mafi.Base;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Xunit;

// Harmony patches, ColorRegistry, ModTranslation and the console are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomPipes.Tests;

/// <summary>The game's part, as the example plays it: base data, then the mod's IMod calls in order.</summary>
internal sealed class LoadedGame
{
	public readonly ProtosDb ProtosDb = new();
	public readonly IMod Mod;

	public LoadedGame()
	{
		var registrator = new ProtoRegistrator(ProtosDb);
		registrator.RegisterData<BaseData>();
		Mod = new CustomPipesMod(new ModManifest());
		Mod.EarlyInit(new DependencyResolver());
		Mod.RegisterPrototypes(registrator);
		Mod.RegisterDependencies(new DependencyResolverBuilder(), ProtosDb, gameWasLoaded: false);
	}

	public TransportProto Transport(string id) => ProtosDb.GetOrThrow<TransportProto>(new StaticEntityProto.ID(id));

	/// <summary>What the action writes to the console.</summary>
	public static string Capture(Action action)
	{
		TextWriter output = Console.Out, error = Console.Error;
		var captured = new StringWriter();
		Console.SetOut(captured);
		Console.SetError(captured);
		try
		{
			action();
		}
		finally
		{
			Console.SetOut(output);
			Console.SetError(error);
		}
		return captured.ToString();
	}
}
