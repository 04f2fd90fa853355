/*
 * Adds custom pipe and conveyor prototypes to the game and recolors the transports built from
 * them. ColorRegistry is the shared state: it maps a prototype id string to a color and an
 * accent-only flag, and every recoloring step below looks transports up there by
 * `Prototype.Id.Value`. `EarlyInit` installs three Harmony hooks. A constructor postfix writes the
 * colors, an `updateTransportColor` prefix stops the game from overwriting a main color, and a
 * `TransportMb.Initialize` postfix copies the color into the pipe's view object and flags it
 * dirty. For a loaded game, `Initialize` also rewrites the color fields of transports that already
 * exist. Accent-only ids get only their accent color changed, and the game's own color update
 * still runs for them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using CustomPipes.Data;
using Mafi;
using Mafi.Collections;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace CustomPipes;

/// <summary>
/// Custom Pipes Mod main class
/// </summary>
public sealed partial class CustomPipesMod : IMod
{
	public ModManifest Manifest { get; }

	public ModJsonConfig JsonConfig { get; }

	/// <summary>
	/// The mod exposes no game config, so this is always `None`.
	/// </summary>
	public Option<Mafi.Core.Game.IConfig> ModConfig => Option<Mafi.Core.Game.IConfig>.None;

	public bool IsUiOnly => false;

	public CustomPipesMod(ModManifest manifest)
	{
		Manifest = manifest;
		// The JSON config is built with a reference back to this mod instance.
		JsonConfig = new ModJsonConfig(this);

		// Initialize translation system as early as possible
		try
		{
			// Translations are read from the folder that holds this mod's assembly. A failure is
			// caught and logged so that building the mod still succeeds, and `IMod.Initialize`
			// repeats the same call.
			ModTranslation.Initialize(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
			Log.Info("[CustomPipes] Translation system initialized in constructor");
		}
		catch (Exception ex)
		{
			Log.Error($"[CustomPipes] Translation initialization failed - {ex}");
		}
	}

	/// <summary>
	/// Harmony hooks are installed here, before `Initialize`. `HarmonyPatches.Apply` ignores every
	/// call after the first, so calling it again is harmless.
	/// </summary>
	void IMod.EarlyInit(DependencyResolver resolver)
	{
		// Apply Harmony patches very early, before any UI is created
		HarmonyPatches.Apply();
	}

	void IMod.Initialize(DependencyResolver resolver, bool gameWasLoaded)
	{
		// Re-initialize translation in case the early init failed
		try
		{
			ModTranslation.Initialize(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
			Log.Info("[CustomPipes] Translation system initialized");
		}
		catch (Exception ex)
		{
			Log.Error($"[CustomPipes] Translation initialization failed - {ex}");
		}
		
		// Only a loaded game has existing transports whose stored colors need rewriting from
		// ColorRegistry.
		if (gameWasLoaded)
		{
			// Migrate existing transport entities to use new colors
			MigrateColorsForExistingTransports(resolver);
		}
	}

	/// <summary>
	/// Resolves the entities manager, then walks every Transport and looks up its prototype id in
	/// ColorRegistry. On a match it writes the color into the private `m_transportColor` field,
	/// unless the id is accent-only, and always into the field behind `TransportAccentColor`. A
	/// field that reflection can't find is skipped silently. If the manager can't be resolved, or
	/// any step throws, the error is logged and nothing is propagated to the caller.
	/// </summary>
	private void MigrateColorsForExistingTransports(DependencyResolver resolver)
	{
		try
		{
			// Try to get IEntitiesManager from resolver
			if (!resolver.TryResolve<Mafi.Core.Entities.IEntitiesManager>(out var entitiesManager))
			{
				Log.Error("[CustomPipes] IEntitiesManager not found in resolver");
				return;
			}
			
			// Find all Transport entities that use our colors
			var transports = entitiesManager.GetAllEntitiesOfType<Mafi.Core.Factory.Transports.Transport>();
			int migratedCount = 0;
			
			foreach (var transport in transports)
			{
				string protoId = transport.Prototype.Id.Value;
				// Ids that are not registered are left untouched. For example, an id registered
				// with `accentOnly` true keeps its main color and only gets the accent color.
				if (ColorRegistry.TryGetTransportColorInfo(protoId, out ColorRgba color, out bool accentOnly))
				{
					// Update the TransportColor field using reflection
					var transportType = typeof(Mafi.Core.Factory.Transports.Transport);
					
					// Only set m_transportColor if not accentOnly
					if (!accentOnly)
					{
						var colorField = transportType.GetField("m_transportColor",
							BindingFlags.NonPublic | BindingFlags.Instance);
						if (colorField != null)
						{
							colorField.SetValue(transport, color);
						}
					}
					
					// Always update TransportAccentColor
					var accentField = transportType.GetField("<TransportAccentColor>k__BackingField",
						BindingFlags.NonPublic | BindingFlags.Instance);
					if (accentField != null)
					{
						accentField.SetValue(transport, color);
					}
					
					// A transport is counted once its id matches, whether or not the fields were
					// found, so the logged number counts matches rather than writes.
					migratedCount++;
				}
			}
			
			Log.Info($"[CustomPipes] Migrated colors for {migratedCount} existing transports");
		}
		catch (Exception ex)
		{
			Log.Error($"[CustomPipes] Color migration failed: {ex}");
		}
	}

	/// <summary>
	/// `AdvancedConveyorData` is registered before the prototypes from `CustomPipesData`. The
	/// loose-product quantity update runs last, after the mod's own prototypes exist.
	/// </summary>
	void IMod.RegisterPrototypes(ProtoRegistrator registrator)
	{
		// Register advanced conveyor data first
		registrator.RegisterData<AdvancedConveyorData>();
		
		// Register all mod prototypes
		var pipesData = new CustomPipesData();
		pipesData.RegisterData(registrator);
		
		// Update default loose product protos to limit max quantities
		UpdateLooseProductMaxQuantities(registrator);
	}

	void IMod.RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded)
	{
	}

	void IMod.MigrateJsonConfig(VersionSlim fromVersion, Dict<string, object> json)
	{
	}

	public void Dispose()
	{
	}
}

/// <summary>
/// Harmony patches to override TransportColor for custom pipes
/// </summary>
internal static class HarmonyPatches
{
	/// <summary>
	/// Set before patching is attempted, so a failed attempt is never retried.
	/// </summary>
	private static bool s_patched = false;
	/// <summary>
	/// Makes the constructor postfix log its first call only.
	/// </summary>
	private static bool s_loggedColorPatch = false;

	public static void Apply()
	{
		// The flag is raised before the try block, so even when patching throws, any later call
		// returns here at once.
		if (s_patched) return;
		s_patched = true;
		
		try
		{
			Log.Info("[CustomPipes] Applying Harmony patches...");
			
			// A single Harmony instance under one id carries all three hooks. Each Patch method
			// catches its own errors, so one failed hook does not stop the others from being
			// installed.
			var harmony = new HarmonyLib.Harmony("com.custompipes.harmony");
			
			// Apply patches manually
			PatchTransportCtor(harmony);
			PatchUpdateTransportColor(harmony);
			PatchTransportMbInitialize(harmony);
			
			Log.Info("[CustomPipes] All Harmony patches applied");
		}
		catch (Exception ex)
		{
			Log.Error($"[CustomPipes] Failed to apply Harmony patches: {ex}");
		}
	}

	private static void PatchTransportCtor(HarmonyLib.Harmony harmony)
	{
		try
		{
			// Find Transport constructor(s)
			var ctors = typeof(Mafi.Core.Factory.Transports.Transport).GetConstructors(BindingFlags.Public | BindingFlags.Instance);
			// With no public instance constructor, the constructor hook is skipped and only
			// logged.
			if (ctors.Length == 0)
			{
				Log.Error("[CustomPipes] No public constructors found in Transport");
				return;
			}
			
			// Use the first constructor
			var targetCtor = ctors[0];
			// Only the first constructor returned by reflection, `ctors[0]`, receives the postfix.
			harmony.Patch(
				targetCtor,
				postfix: new HarmonyLib.HarmonyMethod(typeof(HarmonyPatches), nameof(TransportCtorPostfix))
			);
			Log.Info("[CustomPipes] Patched Transport constructor");
		}
		catch (Exception ex)
		{
			Log.Error($"[CustomPipes] Failed to patch Transport constructor: {ex}");
		}
	}

	private static void PatchUpdateTransportColor(HarmonyLib.Harmony harmony)
	{
		try
		{
			// Find updateTransportColor method
			var method = typeof(Mafi.Core.Factory.Transports.Transport).GetMethod("updateTransportColor", 
				BindingFlags.NonPublic | BindingFlags.Instance);
			if (method == null)
			{
				Log.Error("[CustomPipes] updateTransportColor method not found in Transport");
				return;
			}
			
			// A prefix is used here because its bool return value decides whether the game's
			// `updateTransportColor` runs at all.
			harmony.Patch(
				method,
				prefix: new HarmonyLib.HarmonyMethod(typeof(HarmonyPatches), nameof(UpdateTransportColorPrefix))
			);
			Log.Info("[CustomPipes] Patched Transport.updateTransportColor method");
		}
		catch (Exception ex)
		{
			Log.Error($"[CustomPipes] Failed to patch Transport.updateTransportColor: {ex}");
		}
	}

	private static void PatchTransportMbInitialize(HarmonyLib.Harmony harmony)
	{
		try
		{
			// Use reflection to find TransportMb type
			var transportMbType = Type.GetType("Mafi.Unity.Factory.Transports.TransportMb, Mafi.Unity");
			// The type is found by its assembly-qualified name. If this lookup, or any of the ones
			// below, returns null, the hook is skipped with an Info log rather than an error.
			if (transportMbType == null)
			{
				Log.Info("[CustomPipes] TransportMb type not found, skipping patch");
				return;
			}
			
			// Find Transport type
			var transportType = typeof(Mafi.Core.Factory.Transports.Transport);
			
			// Find ProductsRenderer type
			var productsRendererType = Type.GetType("Mafi.Unity.InstancedRendering.ProductsRenderer, Mafi.Unity");
			if (productsRendererType == null)
			{
				Log.Info("[CustomPipes] ProductsRenderer type not found, skipping TransportMb.Initialize patch");
				return;
			}
			
			var productsSlimIdManagerType = typeof(Mafi.Core.Products.ProductsSlimIdManager);
			
			// Find AssetsDb type
			var assetsDbType = Type.GetType("Mafi.Unity.AssetsDb, Mafi.Unity");
			if (assetsDbType == null)
			{
				Log.Info("[CustomPipes] AssetsDb type not found, skipping TransportMb.Initialize patch");
				return;
			}
			
			// Find Initialize method with 4 parameters
			var initializeMethod = transportMbType.GetMethod("Initialize", 
				BindingFlags.Public | BindingFlags.Instance, 
				null, 
				new Type[] { transportType, productsRendererType, productsSlimIdManagerType, assetsDbType }, 
				null);
			if (initializeMethod == null)
			{
				Log.Info("[CustomPipes] Initialize method not found in TransportMb, skipping patch");
				return;
			}
			
			harmony.Patch(
				initializeMethod,
				postfix: new HarmonyLib.HarmonyMethod(typeof(HarmonyPatches), nameof(TransportMbInitializePostfix))
			);
			Log.Info("[CustomPipes] Patched TransportMb.Initialize method");
		}
		catch (Exception ex)
		{
			Log.Error($"[CustomPipes] Failed to patch TransportMb.Initialize: {ex}");
		}
	}

	/// <summary>
	/// Runs after any Transport entity is constructed, to override colors if needed
	/// </summary>
	public static void TransportCtorPostfix(Mafi.Core.Factory.Transports.Transport __instance)
	{
		try
		{
			// Logs only the first call, as a sign that the hook is active, and then flips the
			// flag.
			if (!s_loggedColorPatch)
			{
				Log.Info("[CustomPipes] TransportCtorPostfix called - color patch is working!");
				s_loggedColorPatch = true;
			}
			
			// `__instance` is Harmony's name for the object whose patched constructor just ran.
			var protoId = __instance.Prototype.Id.Value;
			
			// Unregistered ids return at once, leaving the game's own colors in place.
			if (ColorRegistry.TryGetTransportColorInfo(protoId, out ColorRgba color, out bool accentOnly))
			{
				// Use reflection to set the fields
				var transportType = typeof(Mafi.Core.Factory.Transports.Transport);
				
				// Only set m_transportColor if not accentOnly
				if (!accentOnly)
				{
					var colorField = transportType.GetField("m_transportColor", 
						BindingFlags.NonPublic | BindingFlags.Instance);
					if (colorField != null)
					{
						colorField.SetValue(__instance, color);
						Log.Info($"[CustomPipes] Set m_transportColor for '{protoId}': {color}");
					}
					else
					{
						Log.Error($"[CustomPipes] m_transportColor field not found");
					}
				}
				else
				{
					Log.Info($"[CustomPipes] Skipping m_transportColor for '{protoId}' (accent only)");
				}
				
				// Set TransportAccentColor property
				var transportAccentColorProp = transportType.GetProperty("TransportAccentColor", 
					BindingFlags.Public | BindingFlags.Instance);
				if (transportAccentColorProp != null)
				{
					var backingField = transportType.GetField("<TransportAccentColor>k__BackingField", 
						BindingFlags.NonPublic | BindingFlags.Instance);
					if (backingField != null)
					{
						backingField.SetValue(__instance, color);
						Log.Info($"[CustomPipes] Set TransportAccentColor for '{protoId}': {color}");
					}
					else
					{
						Log.Error($"[CustomPipes] TransportAccentColor backing field not found");
					}
				}
				else
				{
					Log.Error($"[CustomPipes] TransportAccentColor property not found");
				}
			}
		}
		catch (Exception ex)
		{
			Log.Error($"[CustomPipes] TransportCtorPostfix failed: {ex}");
		}
	}

	/// <summary>
	/// Runs before updateTransportColor to skip color update for our pipes
	/// </summary>
	public static bool UpdateTransportColorPrefix(Mafi.Core.Factory.Transports.Transport __instance)
	{
		// Returning false makes Harmony skip the original method. Main-color pipes therefore keep
		// the `m_transportColor` set by the constructor postfix or the migration. Accent-only ids,
		// unregistered ids and any exception all return true, so the original runs.
		try
		{
			var protoId = __instance.Prototype.Id.Value;
			if (ColorRegistry.TryGetTransportColorInfo(protoId, out ColorRgba color, out bool accentOnly))
			{
				// For accent-only pipes, allow the update (to set TransportAccentColor)
				if (accentOnly)
				{
					return true;
				}
				// For main-color pipes, skip the update
				return false;
			}
		}
		catch (Exception ex)
		{
			Log.Error($"[CustomPipes] UpdateTransportColorPrefix failed: {ex}");
		}
		return true;
	}

	/// <summary>
	/// Runs after TransportMb.Initialize method, to override PipeColor and PipeAccentColor if needed
	/// </summary>
	public static void TransportMbInitializePostfix(object __instance)
	{
		try
		{
			// Use reflection to read m_transportEntity field
			var transportMbType = __instance.GetType();
			var transportEntityField = transportMbType.GetField("m_transportEntity", 
				BindingFlags.NonPublic | BindingFlags.Instance);
			if (transportEntityField == null)
			{
				Log.Error("[CustomPipes] m_transportEntity field not found in TransportMb");
				return;
			}
			
			// The `as` cast yields null both when the field is empty and when it holds something
			// other than a Transport. Both cases are logged and skipped.
			var transportEntity = transportEntityField.GetValue(__instance) as Mafi.Core.Factory.Transports.Transport;
			if (transportEntity == null)
			{
				Log.Error("[CustomPipes] m_transportEntity is null");
				return;
			}
			
			var protoId = transportEntity.Prototype.Id.Value;
			
			// Check if this is one of our pipes
			if (ColorRegistry.TryGetTransportColorInfo(protoId, out ColorRgba color, out bool accentOnly))
			{
				// Override PipeColor (not for accent-only pipes) and PipeAccentColor
				var pipeColorField = transportMbType.GetField("<PipeColor>k__BackingField", 
					BindingFlags.NonPublic | BindingFlags.Instance);
				// For accent-only pipes, PipeColor is left as the game set it. The accent field
				// below is written in both cases.
				if (pipeColorField != null && !accentOnly)
				{
					pipeColorField.SetValue(__instance, color);
				}
				
				var pipeAccentColorField = transportMbType.GetField("<PipeAccentColor>k__BackingField", 
					BindingFlags.NonPublic | BindingFlags.Instance);
				if (pipeAccentColorField != null)
				{
					pipeAccentColorField.SetValue(__instance, color);
				}
				
				// The dirty flag is set only after both color writes, and only for registered ids.
				var arePipeColorsDirtyField = transportMbType.GetField("<ArePipeColorsDirty>k__BackingField", 
					BindingFlags.NonPublic | BindingFlags.Instance);
				if (arePipeColorsDirtyField != null)
				{
					arePipeColorsDirtyField.SetValue(__instance, true);
				}
				
				Log.Info($"[CustomPipes] Set custom color on TransportMb for '{protoId}': {color}");
			}
		}
		catch (Exception ex)
		{
			Log.Error($"[CustomPipes] TransportMbInitializePostfix failed: {ex}");
		}
	}
}

/// <summary>
/// Simple mapping of transport prototype IDs to colors.
/// </summary>
internal static class ColorRegistry
{
	/// <summary>
	/// Keyed by transport prototype id. Registering the same id again overwrites the earlier entry,
	/// so the last registration wins.
	/// </summary>
	private static readonly Dictionary<string, TransportColorInfo> s_transportColors = new();

	public static void RegisterTransportColor(string transportId, ColorRgba color, bool accentOnly = false)
	{
		s_transportColors[transportId] = new TransportColorInfo { Color = color, AccentOnly = accentOnly };
	}

	/// <summary>
	/// Same lookup as `TryGetTransportColorInfo`, but it drops the accent-only flag.
	/// </summary>
	public static bool TryGetTransportColor(string transportId, out ColorRgba color)
	{
		if (s_transportColors.TryGetValue(transportId, out var info))
		{
			color = info.Color;
			return true;
		}
		color = default;
		return false;
	}

	public static bool TryGetTransportColorInfo(string transportId, out ColorRgba color, out bool accentOnly)
	{
		if (s_transportColors.TryGetValue(transportId, out var info))
		{
			color = info.Color;
			accentOnly = info.AccentOnly;
			return true;
		}
		// An unknown id returns false, with the default color and `accentOnly` false.
		color = default;
		accentOnly = false;
		return false;
	}

	private struct TransportColorInfo
	{
		public ColorRgba Color;
		public bool AccentOnly;
	}
}
