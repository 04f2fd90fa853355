// Stand-in for the host game's API (namespace Mafi), written from the mod's callers alone.
// The game itself can't be had here; this holds only what src/ uses and what the game's part needs.
using System;

namespace Mafi;

public static class Log
{
	public static void Info(string message) => Console.WriteLine(message);

	public static void Error(string message) => Console.Error.WriteLine(message);
}

public readonly struct Option<T>
{
	private readonly T m_value;

	public Option(T value) => m_value = value;

	public static Option<T> None => default;

	public static Option<T> Some(T value) => new(value);

	public static implicit operator Option<T>(T value) => new(value);
}

/// <summary>A colour packed in one number, as the mod writes it (0xAARRGGBB).</summary>
public readonly record struct ColorRgba(uint Packed)
{
	public override string ToString() => $"#{Packed:X8}";
}

public readonly record struct Fix32(float Value)
{
	public float ToFloat() => Value;

	public int ToIntCeiled() => (int)MathF.Ceiling(Value);

	public override string ToString() => Value.ToString("0.###");
}

/// <summary>A distance in tiles; as a speed, tiles a tick.</summary>
public readonly record struct RelTile1f(Fix32 Value)
{
	public static RelTile1f FromTilesPerSecond(double tilesPerSecond) =>
		((float)(tilesPerSecond / Duration.TICKS_PER_SECOND)).Tiles();

	public override string ToString() => $"{Value} tiles";
}

public readonly record struct Duration(int Ticks)
{
	/// <summary>The game runs 10 ticks a second.</summary>
	public const int TICKS_PER_SECOND = 10;
}

public readonly record struct Vector2i(int X, int Y);

public readonly struct VersionSlim
{
}

public static class NumberExtensions
{
	public static RelTile1f Tiles(this float tiles) => new(tiles.ToFix32());

	public static RelTile1f Tiles(this double tiles) => ((float)tiles).Tiles();

	public static Fix32 ToFix32(this float value) => new(value);

	public static Duration Seconds(this int seconds) => new(seconds * Duration.TICKS_PER_SECOND);
}

/// <summary>Hands the game's services to a mod; the game's part creates it with them.</summary>
public sealed class DependencyResolver
{
	private readonly object[] m_services;

	public DependencyResolver(params object[] services) => m_services = services;

	public bool TryResolve<T>(out T service)
	{
		foreach (object candidate in m_services)
		{
			if (candidate is T found)
			{
				service = found;
				return true;
			}
		}
		service = default!;
		return false;
	}
}

public sealed class DependencyResolverBuilder
{
}
