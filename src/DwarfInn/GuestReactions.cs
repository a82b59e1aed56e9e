/*
 * Routes a player's emote to a guest with a waiting offer: Resolve maps Like to accept and Dislike
 * to refuse, and ServerReceive applies that only while the guest is waiting. A following guest
 * instead treats Like as a rewind of half its offer.
 */
using Interaction;
using PurrNet;
using Player;

namespace DwarfInn
{
    public static class GuestReactions
    {
        public static void ServerReceive(GuestActor guest, PlayerEmote emote, InteractionController from)
        {
            if (guest == null || guest.Offer == null || !guest.Offer.IsWaiting) return;

            // Following guests never accept or refuse here; every other emote is dropped by the
            // return.
            if (guest.Stage == GuestStage.Following)
            {
                if (emote == PlayerEmote.Like)
                {
                    guest.Offer.ServerRewindHalf();
                }

                return;
            }

            if (guest.Stage != GuestStage.Waiting) return;

            switch (Resolve(emote))
            {
                case GuestReaction.Accept:
                    guest.ServerAcceptOffer(from);
                    break;
                case GuestReaction.Refuse:
                    guest.ServerRefuseOffer();
                    break;
            }
        }

        public static GuestReaction Resolve(PlayerEmote emote)
        {
            switch (emote)
            {
                case PlayerEmote.Like:
                    return GuestReaction.Accept;
                case PlayerEmote.Dislike:
                    return GuestReaction.Refuse;
                // Any emote besides Like and Dislike resolves to Ignore, which ServerReceive's
                // switch skips.
                default:
                    return GuestReaction.Ignore;
            }
        }
    }
}
