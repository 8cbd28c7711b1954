/*
 * Enumerates storage kinds, with Unsupported as the default zero value.
 */
namespace ReliableCrafting;

internal enum StorageKind
{
	Unsupported,
	Chest,
	Wardrobe,
	Cart,
	Boat,
}
