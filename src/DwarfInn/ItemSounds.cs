/*
 * Picks a positional sound cue for an item being handled, by checking the handling and the item's
 * components in a fixed order. The first branch that matches returns, so the order matters. For
 * example, a melee item that also carries CurrencyItem plays only the blade cues. Anything
 * unmatched falls through to Generic.
 */
using Interaction;
using Physical;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    ///     What every pick-up, put-down and throw sounds like.
    /// </summary>
    public static class ItemSounds
    {
        private const string Blade = "Knife Stab/";
        private const string Water = "Potions/Water";
        private const int WaterTakes = 3;

        /// <summary>
        ///     Plays the cue for <paramref name="item" /> being taken, set down or thrown.
        /// </summary>
        public static void Play(PhysicalItem item, ItemHandling handling)
        {
            // A destroyed item also fails Unity's bool check, so nothing plays.
            if (!item)
            {
                return;
            }

            var at = item.transform.position;

            // BreakDrop is tested before any component check, so every item type, cleaning tools
            // included, gets a put-down variant here. Unlike the other calls, this one passes no
            // fourth argument.
            if (handling == ItemHandling.BreakDrop)
            {
                InnSounds.PlayAt(InnSounds.Variant(
                    "Pick Up Object/PutDown", 2), at, 0.7f);

                return;
            }

            // Cleaning tools stay silent for every handling except BreakDrop.
            if (item.GetComponent<CleaningToolInteraction>())
            {
                return;
            }

            if (item.GetComponent<MeleeInteraction>() || item.IsPracticeProjectile)
            {
                // Draw shares the take cue with PickUp. PutDown plays nothing for blades.
                if (handling is ItemHandling.PickUp or ItemHandling.Draw)
                {
                    InnSounds.PlayAt(Blade + "BladeTake", at, 0.7f, 0.06f);
                }
                else if (handling == ItemHandling.Throw)
                {
                    InnSounds.PlayAt(Blade + "BladeThrow", at, 0.9f, 0.06f);
                }

                return;
            }

            if (item.GetComponent<ThrownPotion>())
            {
                // A potion picked up or put down plays a water variant and then the matching
                // Generic cue, so two sounds play. A throw reaches Generic alone, and Generic has
                // no throw case, so a thrown potion is silent.
                if (handling != ItemHandling.Throw)
                {
                    InnSounds.PlayAt(InnSounds.Variant(Water, WaterTakes), at, 0.9f, 0.06f);
                }

                Generic(item, handling, at);

                return;
            }

            if (item.GetComponent<CurrencyItem>())
            {
                // Coins make a sound only when picked up.
                if (handling == ItemHandling.PickUp)
                {
                    InnSounds.PlayAt(InnSounds.Variant(
                        "Coin/CoinBag", 3), at, 0.8f, 0.06f);
                }

                return;
            }

            Generic(item, handling, at);
        }

        /// <summary>
        /// Only PickUp and PutDown make a sound here. Throw, Draw and any other handling are
        /// silent.
        /// </summary>
        private static void Generic(PhysicalItem item, ItemHandling handling, Vector3 at)
        {
            if (handling == ItemHandling.PickUp)
            {
                InnSounds.PlayAt("Pick Up Object/PickUp", at, 0.7f, 0.06f);
            }
            else if (handling == ItemHandling.PutDown)
            {
                InnSounds.PlayAt(InnSounds.Variant(
                    "Pick Up Object/PutDown", 2), at, 0.7f, 0.06f);
            }
        }
    }
}
