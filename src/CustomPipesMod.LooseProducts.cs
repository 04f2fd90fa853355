using System.Reflection;
using Mafi;
using Mafi.Core;
using Mafi.Core.Mods;
using Mafi.Core.Products;

namespace CustomPipes;

public sealed partial class CustomPipesMod
{
	/// <summary>
	/// The most a transported product may hold: the cap of ExtendTransport, and what loose conveyors
	/// IV to VI carry.
	/// </summary>
	private const int MAX_LOOSE_QUANTITY_PER_TRANSPORTED_PRODUCT = 3;

	/// <summary>
	/// Limits every loose product above the cap to it, writing the readonly field by reflection.
	/// </summary>
	private static void UpdateLooseProductMaxQuantities(ProtoRegistrator registrator)
	{
		var maxQtyField = typeof(ProductProto).GetField("MaxQuantityPerTransportedProduct", BindingFlags.Public | BindingFlags.Instance);
		int updatedCount = 0;

		foreach (var product in registrator.PrototypesDb.All<LooseProductProto>())
		{
			if (product.MaxQuantityPerTransportedProduct.Value <= MAX_LOOSE_QUANTITY_PER_TRANSPORTED_PRODUCT)
			{
				continue;
			}

			Log.Info($"[CustomPipes] Limiting loose product '{product.Id}' from {product.MaxQuantityPerTransportedProduct} to {MAX_LOOSE_QUANTITY_PER_TRANSPORTED_PRODUCT} a transported product");
			CustomPipesData.SetReadOnlyField(maxQtyField, product, MAX_LOOSE_QUANTITY_PER_TRANSPORTED_PRODUCT.Quantity());
			updatedCount++;
		}

		Log.Info($"[CustomPipes] Updated max quantities of {updatedCount} loose products");
	}
}
