/*
 * Maps a run failure category and a variant index to a title and body for the game-over screen.
 * Get returns one of five fixed messages for a guest escape or unpaid rent when the variant is in
 * range. Otherwise it builds a generic title with a body taken from the diagnostic.
 */
using Gameplay;

namespace DwarfInn
{
    /// <summary>
    /// Deliberately authored run-end prose. Both strings are whole, no gameplay value is blended
    /// across variants, and `variant` selects one of the authored messages. Any other failure
    /// retains one generic human-readable fallback.
    /// </summary>
    public static class GameOverCopy
    {
        /// <summary>
        /// Immutable title and body pair; Get returns entries from the tables below by value.
        /// </summary>
        public readonly struct Message
        {
            public readonly string Title;
            public readonly string Body;
            public Message(string title, string body)
            {
                Title = title;
                Body = body;
            }
        }

        /// <summary>
        /// Indexed directly by variant; the range check in Get assumes exactly five entries here
        /// and in Rent.
        /// </summary>
        private static readonly Message[] Escape =
        {
            new Message("They got away.", "Grandma is going to be very upset. And you are going to be very dead."),
            new Message("A guest escaped.", "Apparently the door was too difficult to guard."),
            new Message("They escaped the inn.", "Grandma will have some questions. Mostly about your competence."),
            new Message("The guests escaped the inn.", "Unfortunately, Grandma considers failed innkeepers refundable."),
            new Message("You lost a guest.", "Grandma has decided to make it even."),
        };

        private static readonly Message[] Rent =
        {
            new Message("The rent is not going to pay itself.", "And Grandma is done waiting."),
            new Message("You did not make enough coin.", "Grandma will find another way to make the numbers work."),
            new Message("The coin is gone, the rent is unpaid, and Grandma is coming.", "This is where your evening ends."),
            new Message("You failed to make Grandma happy.", "She does not believe in second chances. She believes in making examples."),
            new Message("You are short on rent.", "Grandma accepts many forms of payment. With the mess you’ve made, there is plenty of you to settle the debt."),
        };

        /// <summary>Any other category or variant falls back to the diagnostic's reason text.</summary>
        public static Message Get(RunFailureCategory category, int variant, string diagnostic = null)
        {
            // Example: UnpaidRent with variant 2 returns the third Rent entry, while variant 5 or
            // -1, or any other category, falls through to the generic message.
            if (variant >= 0 && variant < 5)
            {
                if (category == RunFailureCategory.GuestEscape) return Escape[variant];
                if (category == RunFailureCategory.UnpaidRent) return Rent[variant];
            }
            // The body comes from DwarfInnGameOverView.FailureReasonText given the diagnostic,
            // which is null when the caller omits it.
            return new Message("Your stay is over.", DwarfInnGameOverView.FailureReasonText(diagnostic));
        }
    }
}
