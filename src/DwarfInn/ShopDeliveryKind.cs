/*
 * Byte-sized ways a shop delivery is made, with CoinPurse as zero.
 */
namespace DwarfInn
{
    public enum ShopDeliveryKind : byte { CoinPurse, BodyParts, SelectedItems }
}
