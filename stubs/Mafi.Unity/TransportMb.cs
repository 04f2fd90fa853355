// Stand-in for the host game's renderer side (Mafi.Unity), written from the mod's callers alone.
// The mod finds these types by name at run time; the game itself can't be had here.
using System.Runtime.CompilerServices;
using Mafi;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Products;
using Mafi.Unity.InstancedRendering;

namespace Mafi.Unity
{
	public sealed class AssetsDb
	{
	}
}

namespace Mafi.Unity.InstancedRendering
{
	public sealed class ProductsRenderer
	{
	}
}

namespace Mafi.Unity.Factory.Transports
{
	/// <summary>The view of a built transport.</summary>
	public sealed class TransportMb
	{
		private Transport? m_transportEntity;

		public ColorRgba PipeColor { get; private set; }

		public ColorRgba PipeAccentColor { get; private set; }

		/// <summary>Set when the colours changed after the view applied them.</summary>
		public bool ArePipeColorsDirty { get; private set; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Initialize(Transport transport, ProductsRenderer productsRenderer, ProductsSlimIdManager slimIdManager, AssetsDb assetsDb)
		{
			m_transportEntity = transport;
			PipeColor = transport.TransportColor;
			PipeAccentColor = transport.TransportAccentColor;
			ArePipeColorsDirty = false;
		}
	}
}
