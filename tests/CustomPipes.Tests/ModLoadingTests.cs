/*
 * Checks what the mod adds once a game is loaded through its IMod calls: the Harmony patches on
 * transport members, the new conveyor, pipe and molten-channel tiers, the research nodes that
 * unlock them, the cap on loose products, and the translated names. Each test builds its own
 * LoadedGame, so each gets a fresh ProtosDb. Tests that change CurrentUICulture put it back in a
 * finally block.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using HarmonyLib;
using Mafi;
using Mafi.Base;
using Mafi.Base.Prototypes.Research;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Products;
using Mafi.Core.Research;
using Mafi.Unity.Factory.Transports;
using Xunit;

namespace CustomPipes.Tests;

public class ModLoadingTests
{
	/// <summary>
	/// Multiplies the per-tick speed by the game's tick rate, so the asserts can state speeds in
	/// tiles per second.
	/// </summary>
	private static float tilesPerSecond(TransportProto proto) => proto.SpeedPerTick.Value.ToFloat() * Duration.TICKS_PER_SECOND;

	[Fact]
	public void EarlyInit_PatchesTheThreeTransportMembers()
	{
		// Only the constructor's side effects matter: it runs EarlyInit, which must have installed
		// the patches before the loop below checks them.
		new LoadedGame();

		MethodBase[] targets =
		{
			typeof(Transport).GetConstructors()[0],
			typeof(Transport).GetMethod("updateTransportColor", BindingFlags.NonPublic | BindingFlags.Instance)!,
			typeof(TransportMb).GetMethod(nameof(TransportMb.Initialize))!,
		};
		foreach (MethodBase target in targets)
		{
			// GetPatchInfo returns null for a member with no patches, so an unpatched target ends
			// the test with an exception. A patched one must list the mod's Harmony id among its
			// owners.
			Assert.Contains(Harmony.GetPatchInfo(target)!.Owners, owner => owner == "com.custompipes.harmony");
		}
	}

	[Fact]
	public void AdvancedConveyorData_AddsConveyorsIVAndVFasterAndHungrierThanIII()
	{
		var game = new LoadedGame();
		// The new tiers are checked as multiples of the base game's T3 cost, so the test follows
		// any change to that value.
		int powerT3 = Mafi.Base.Costs.Transports.ConveyorT3ElectricityPer100.Value;

		foreach (string kind in new[] { "FlatConveyor", "LooseMaterialConveyor" })
		{
			TransportProto t4 = game.Transport(kind + "T4"), t5 = game.Transport(kind + "T5");
			Assert.Equal(2.9f, tilesPerSecond(t4), 3);
			Assert.Equal(5.8f, tilesPerSecond(t5), 3);
			// Costs round up: a T3 cost of 7 would give 11 for tier IV (10.5) and 16 for tier V
			// (15.4).
			Assert.Equal((int)Math.Ceiling(powerT3 * 1.5), t4.BaseElectricityCost.Value);
			Assert.Equal((int)Math.Ceiling(powerT3 * 2.2), t5.BaseElectricityCost.Value);
			// Assert.Same checks identity, so NextTier must point at the very prototypes held in
			// ProtosDb.
			Assert.Same(t4, game.Transport(kind + "T3").NextTier);
			Assert.Same(t5, t4.NextTier);
		}
	}

	[Fact]
	public void CustomPipesData_AddsEveryTierWithTheThroughputItsTextsClaim()
	{
		var game = new LoadedGame();

		Assert.Equal(1800, game.Transport("PipeT5").ThroughputPer60.Value);
		Assert.Equal(3600, game.Transport("PipeT6").ThroughputPer60.Value);
		Assert.Equal(3600, game.Transport("FlatConveyorT6").ThroughputPer60.Value);
		Assert.Equal(3600, game.Transport("LooseMaterialConveyorT6").ThroughputPer60.Value);
		Assert.Equal(6, game.Transport("PipeT6").MaxQuantityPerTransportedProduct.Value);
		int molten = game.Transport("MoltenMetalChannel").ThroughputPer60.Value;
		// The molten metal tiers are checked as twice and three times the base channel, not as
		// fixed numbers.
		Assert.Equal(2 * molten, game.Transport("MoltenMetalChannelT2").ThroughputPer60.Value);
		Assert.Equal(3 * molten, game.Transport("MoltenMetalChannelT3").ThroughputPer60.Value);

		foreach (string[] chain in new[]
		{
			new[] { "FlatConveyorT3", "FlatConveyorT4", "FlatConveyorT5", "FlatConveyorT6" },
			new[] { "LooseMaterialConveyorT3", "LooseMaterialConveyorT4", "LooseMaterialConveyorT5", "LooseMaterialConveyorT6" },
			new[] { "PipeT4", "PipeT5", "PipeT6" },
			new[] { "MoltenMetalChannel", "MoltenMetalChannelT2", "MoltenMetalChannelT3" },
		})
		{
			// Every neighbouring pair must be linked, and the last id of each chain must have no
			// next tier, so no tier is skipped or extended.
			for (int i = 0; i + 1 < chain.Length; i++)
				Assert.Same(game.Transport(chain[i + 1]), game.Transport(chain[i]).NextTier);
			Assert.Null(game.Transport(chain[^1]).NextTier);
		}
	}

	[Fact]
	public void ResearchNodes_CostMoreEachTier_NeedThePreviousOne_AndUnlockTheirTransports()
	{
		var game = new LoadedGame();
		(string Id, int Factor, string Requires, string[] Unlocks)[] expected =
		{
			("ConveyorBeltsT4", 2, "MicrochipProduction2", new[] { "PipeT5", "FlatConveyorT4", "LooseMaterialConveyorT4" }),
			("ConveyorBeltsT5", 3, "ConveyorBeltsT4", new[] { "FlatConveyorT5", "LooseMaterialConveyorT5" }),
			("ConveyorBeltsT6", 4, "ConveyorBeltsT5", new[] { "PipeT6", "FlatConveyorT6", "LooseMaterialConveyorT6" }),
		};

		foreach (var node in expected)
		{
			var proto = game.ProtosDb.GetOrThrow<ResearchNodeProto>(new ResearchNodeProto.ID(node.Id));
			// T4 costs two, T5 three and T6 four times the ConveyorBeltsT3 research.
			Assert.Equal(node.Factor * ResearchCosts.ConveyorBeltsT3, proto.Cost);
			// Assert.Single fails unless there is exactly one prerequisite and returns it for the
			// id check.
			Assert.Equal(node.Requires, Assert.Single(proto.RequiredProtos).Id.Value);
			// Sequence equality is ordered, so the unlocks must come in the listed order.
			Assert.Equal(node.Unlocks, proto.TransportsToUnlock.Select(t => t.Id.Value));
		}
	}

	[Fact]
	public void RegisterPrototypes_LimitsLooseProductsAboveThreeOnly()
	{
		var game = new LoadedGame();

		// Coal must read 3 and slag 2, so registration caps the quantity rather than setting every
		// loose product to three.
		Assert.Equal(3, game.ProtosDb.GetOrThrow<LooseProductProto>(Ids.Products.Coal).MaxQuantityPerTransportedProduct.Value);
		Assert.Equal(2, game.ProtosDb.GetOrThrow<LooseProductProto>(Ids.Products.Slag).MaxQuantityPerTransportedProduct.Value);
	}

	[Theory]
	[InlineData("zh-CN", "管道-V", "传送带-IV")]
	[InlineData("fr-FR", "Pipe V", "Conveyor Belts IV")]
	public void Translations_FollowThePlayersLanguage_ElseEnglish(string culture, string pipeName, string researchName)
	{
		CultureInfo before = CultureInfo.CurrentUICulture;
		CultureInfo.CurrentUICulture = new CultureInfo(culture);
		try
		{
			// The game is loaded after the culture switch, so the mod picks its language while
			// registering. French has no translation here, so English must come back.
			var game = new LoadedGame();

			Assert.Equal(pipeName, game.Transport("PipeT5").Strings.Name.TranslatedString);
			var research = game.ProtosDb.GetOrThrow<ResearchNodeProto>(new ResearchNodeProto.ID("ConveyorBeltsT4"));
			Assert.Equal(researchName, research.Strings.Name.TranslatedString);
		}
		finally
		{
			CultureInfo.CurrentUICulture = before;
		}
	}

	[Fact]
	public void MalformedTranslationFile_Throws_AndLeavesEnglish()
	{
		CultureInfo before = CultureInfo.CurrentUICulture;
		CultureInfo.CurrentUICulture = new CultureInfo("zh-CN");
		string folder = Directory.CreateTempSubdirectory().FullName;
		try
		{
			// Loading the mod's shipped translations first proves the Chinese entry is active, so
			// the fallback below comes from the failed reload.
			ModTranslation.Initialize(Path.GetDirectoryName(typeof(ModTranslation).Assembly.Location)!);
			Assert.Equal("管道-V", ModTranslation.Get("Pipe V"));
			Directory.CreateDirectory(Path.Combine(folder, "Translations"));
			File.WriteAllText(Path.Combine(folder, "Translations", "zh-CN.json"), "{ \"Pipe V\": ");

			Assert.ThrowsAny<JsonException>(() => ModTranslation.Initialize(folder));
			// After the failed load the key itself comes back, so the earlier Chinese table is not
			// kept.
			Assert.Equal("Pipe V", ModTranslation.Get("Pipe V"));
		}
		finally
		{
			CultureInfo.CurrentUICulture = before;
			Directory.Delete(folder, recursive: true);
		}
	}
}
