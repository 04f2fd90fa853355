// Stand-in for the host game's collections, written from the mod's callers alone.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Mafi.Collections
{
	public class Dict<TKey, TValue> : Dictionary<TKey, TValue> where TKey : notnull
	{
	}
}

namespace Mafi.Collections.ImmutableCollections
{
	public readonly struct ImmutableArray<T> : IEnumerable<T>
	{
		private readonly T[]? m_items;

		public ImmutableArray(params T[] items) => m_items = (T[])items.Clone();

		public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_items ?? Array.Empty<T>())).GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
