/*
 * Checks the colours the mod gives transports. A new conveyor of a mod tier gets both custom
 * colours and keeps them when the game recolours it. A new Pipe V gets only a custom accent, and
 * base tiers keep the game's colours. The view copies these colours, and the mod's Initialize
 * recolours existing transports only for a loaded save.
 */
using Mafi;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Products;
using Mafi.Unity;
using Mafi.Unity.Factory.Transports;
using Mafi.Unity.InstancedRendering;
using Xunit;

namespace CustomPipes.Tests;

public class TransportColorTests
{
	/// <summary>
	/// Expected packed colours for FlatConveyorT6 and PipeT5, matching the InlineData values and
	/// reused by the view and migration tests.
	/// </summary>
	private static readonly ColorRgba s_flatConveyorT6 = new(0xFF7C3AED);
	private static readonly ColorRgba s_pipeT5 = new(0xFFFB923C);

	/// <summary>
	/// Runs the patched TransportMb.Initialize with freshly created renderer and asset objects,
	/// then returns the view so its colour fields can be read.
	/// </summary>
	private static TransportMb view(Transport transport)
	{
		var view = new TransportMb();
		view.Initialize(transport, new ProductsRenderer(), new ProductsSlimIdManager(), new AssetsDb());
		return view;
	}

	[Theory]
	[InlineData("FlatConveyorT6", 0xFF7C3AED)]
	[InlineData("LooseMaterialConveyorT4", 0xFF4ADE80)]
	public void NewConveyor_GetsCustomColours_AndKeepsThemWhenTheGameRecolours(string id, uint color)
	{
		var transport = new Transport(new LoadedGame().Transport(id));
		// Triggers the game's own recolouring, which the custom colours must survive.
		transport.OnCarriedProductsChanged();

		Assert.Equal(new ColorRgba(color), transport.TransportColor);
		Assert.Equal(new ColorRgba(color), transport.TransportAccentColor);
	}

	[Fact]
	public void NewPipeV_GetsOnlyTheAccent_AndABaseTransportKeepsTheGamesColours()
	{
		var game = new LoadedGame();
		var pipe = new Transport(game.Transport("PipeT5"));
		var baseConveyor = new Transport(game.Transport("FlatConveyorT3"));

		// A pipe keeps the game's main colour and only its accent changes, while a base conveyor
		// gets no accent at all.
		Assert.Equal(Transport.GAME_COLOR, pipe.TransportColor);
		Assert.Equal(s_pipeT5, pipe.TransportAccentColor);
		Assert.Equal(Transport.GAME_COLOR, baseConveyor.TransportColor);
		Assert.Equal(default, baseConveyor.TransportAccentColor);
	}

	[Fact]
	public void TransportView_ShowsTheCustomColours_OnlyTheAccentForPipes()
	{
		var game = new LoadedGame();
		TransportMb conveyor = view(new Transport(game.Transport("FlatConveyorT6")));
		TransportMb pipe = view(new Transport(game.Transport("PipeT5")));

		// The tuples compare all three fields at once, so the dirty flag must be true as well.
		Assert.Equal((s_flatConveyorT6, s_flatConveyorT6, true), (conveyor.PipeColor, conveyor.PipeAccentColor, conveyor.ArePipeColorsDirty));
		Assert.Equal((Transport.GAME_COLOR, s_pipeT5, true), (pipe.PipeColor, pipe.PipeAccentColor, pipe.ArePipeColorsDirty));
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void InitializeOfALoadedGame_RecoloursItsTransports_AndNothingOtherwise(bool gameWasLoaded)
	{
		var game = new LoadedGame();
		// Restored as from a save with the game's colour, so any custom colour seen afterwards
		// comes from Initialize.
		var conveyor = Transport.RestoreFromSave(game.Transport("FlatConveyorT6"), Transport.GAME_COLOR);
		var pipe = Transport.RestoreFromSave(game.Transport("PipeT5"), Transport.GAME_COLOR);
		var baseConveyor = Transport.RestoreFromSave(game.Transport("FlatConveyorT3"), Transport.GAME_COLOR);

		string log = LoadedGame.Capture(() =>
			game.Mod.Initialize(new DependencyResolver(new EntitiesManager(conveyor, pipe, baseConveyor)), gameWasLoaded));

		Assert.Equal(gameWasLoaded ? s_flatConveyorT6 : Transport.GAME_COLOR, conveyor.TransportColor);
		Assert.Equal(gameWasLoaded ? s_flatConveyorT6 : default, conveyor.TransportAccentColor);
		Assert.Equal(Transport.GAME_COLOR, pipe.TransportColor);
		Assert.Equal(gameWasLoaded ? s_pipeT5 : default, pipe.TransportAccentColor);
		Assert.Equal((Transport.GAME_COLOR, default(ColorRgba)), (baseConveyor.TransportColor, baseConveyor.TransportAccentColor));
		// The count is two: the base conveyor is not counted.
		Assert.Equal(gameWasLoaded, log.Contains("[CustomPipes] Migrated colors for 2 existing transports"));
	}

	[Fact]
	public void InitializeOfALoadedGame_WithoutEntitiesManager_LogsAndReturns()
	{
		var game = new LoadedGame();

		// An empty resolver has no entities manager, so Initialize must only log and skip
		// migration.
		string log = LoadedGame.Capture(() => game.Mod.Initialize(new DependencyResolver(), gameWasLoaded: true));

		Assert.Contains("[CustomPipes] IEntitiesManager not found in resolver", log);
		Assert.DoesNotContain("Migrated colors", log);
	}
}
