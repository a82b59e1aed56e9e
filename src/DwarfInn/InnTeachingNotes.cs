/*
 * Holds the fixed text of the starting notes and works out ink styling for each one. Each Content
 * joins its flavor and instructions into Body. Spans scans that Body with fixed patterns to mark
 * control words, world references and one critical phrase, giving offsets into Body. The spans are
 * returned in the order they were added, not sorted, and they may overlap, as with a bold flavor
 * that also holds references.
 */
using Notes;

namespace DwarfInn
{
    /// <summary>
    /// The text and ink styling of every starting note.
    /// </summary>
    public static class InnTeachingNotes
    {
        /// <summary>
        /// An immutable record of one note; its id also picks the special styling cases in Spans.
        /// </summary>
        public sealed class Content
        {
            public readonly string id, title, flavor, instructions;
            public readonly bool boldFlavor;

            /// <summary>
            /// bold defaults to true, and no entry in All passes it, so every note with a flavor
            /// gets that flavor in bold.
            /// </summary>
            public Content(string id, string title, string flavor, string instructions, bool bold = true)
            {
                this.id = id;
                this.title = title;
                this.flavor = flavor;
                this.instructions = instructions;
                boldFlavor = bold;
            }

            /// <summary>
            /// Example: flavor "Rope." with instructions "X" gives "Rope.\n\nX". Because the flavor
            /// comes first, indexes below flavor.Length always fall inside it.
            /// </summary>
            public string Body => string.IsNullOrEmpty(flavor)
                ? instructions
                : flavor + "\n\n" + instructions;

            /// <summary>
            /// Builds a new list and runs both regex scans on every read.
            /// </summary>
            public NoteDefinition.InkSpan[] Spans
            {
                get
                {
                    var spans = new System.Collections.Generic.List<NoteDefinition.InkSpan>();
                    // The bold span starts at 0 and covers the flavor only. Welcome has an empty
                    // flavor, so it gets no bold span.
                    if (boldFlavor && flavor.Length > 0)
                        spans.Add(new NoteDefinition.InkSpan
                        {
                            start = 0,
                            length = flavor.Length,
                            style = NoteDefinition.InkStyle.Bold
                        });
                    // The \b boundaries keep matches whole, so "E" is marked only as a standalone
                    // letter, as in "Press E to", and never inside a word.
                    const string controlPattern =
                        @"\b(?:Left-click|left-click|right-click|E)\b";
                    // Matching is case-sensitive, which is why both capitalizations of some words
                    // are listed.
                    const string worldPattern =
                        @"\b(?:body parts|cauldron|bones|Bones|coins|Coins|Coin|trash|mop|cleaning rag|knife|Rope|Plunger|Like|Dislike|emote wheel|bed|ditch|Grandma's shop)\b";
                    foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(Body, controlPattern))
                        spans.Add(new NoteDefinition.InkSpan
                        {
                            start = m.Index,
                            length = m.Length,
                            style = NoteDefinition.InkStyle.Control
                        });
                    // For Hospitality and Rent, references inside the flavor also get
                    // PreserveReferenceColor. For example, Hospitality's "Rope" starts at index
                    // 17, below its flavor length, while Rent's "coins" in the instructions sits
                    // past the flavor and gets Normal.
                    foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(Body, worldPattern))
                        spans.Add(new NoteDefinition.InkSpan
                        {
                            start = m.Index,
                            length = m.Length,
                            style = NoteDefinition.InkStyle.Reference
                                | (m.Index < flavor.Length
                                    && (id == "Hospitality" || id == "Rent")
                                        ? NoteDefinition.InkStyle.PreserveReferenceColor
                                        : NoteDefinition.InkStyle.Normal)
                        });
                    const string critical =
                        "remember, not everyone needs to check out";
                    // An ordinal search, so only this exact lowercase phrase is found.
                    int criticalIndex = Body.IndexOf(critical,
                        System.StringComparison.Ordinal);
                    // Only Welcome gets a Critical span. Its body is its instructions alone, so
                    // the index points straight into that text.
                    if (id == "Welcome" && criticalIndex >= 0)
                        spans.Add(new NoteDefinition.InkSpan
                        {
                            start = criticalIndex,
                            length = critical.Length,
                            style = NoteDefinition.InkStyle.Critical
                        });
                    return spans.ToArray();
                }
            }
        }

        /// <summary>
        /// Each entry's id is what Spans checks for Welcome, Hospitality and Rent.
        /// </summary>
        public static readonly Content[] All =
        {
            new Content("Welcome", "Welcome to Dwarf Inn!", "",
                "Give your guests a warm bed and a wonderful stay. But when Grandma comes knocking for the rent, remember, not everyone needs to check out."),
            new Content("Cauldron", "The Cauldron!",
                "Nothing goes to waste around here. Especially not the guests.",
                "Throw body parts into the cauldron to turn them into bones."),
            new Content("Reply", "A Proper Reply!",
                "Guests have opinions. Unfortunately, so do you.",
                "Press E to open the emote wheel, then use Like or Dislike to accept or reject their offer."),
            new Content("Tools", "Tools!",
                "If using the tool does not work, perhaps launching it across the room will.",
                "Left-click to use, right-click to drop, or hold right-click to throw it. Break it, lose it, throw it into a guest. Grandma can sell you another."),
            new Content("Hands", "Personal Touch!",
                "Guests can be stubborn. Fortunately, you have hands as big as your head. Use 'em.",
                "Left-click or right-click to punch. Press both together to push."),
            new Content("Cleaning", "Mops and Rags!",
                "A filthy inn tends to upset the guests. Shocking, I know.",
                "Pick up trash to keep the place tidy. Use a mop and left-click to clean stains off the floor, or a cleaning rag for stains on the walls."),
            new Content("Knife", "Bedtime Courtesy!",
                "Some guests sleep more soundly than others; permanently, if you insist.",
                "Use the knife on a sleeping guest to execute them. Of course, the knife does not care whether they are asleep or not. Waiting is simply good manners."),
            new Content("Rent", "Due by Noon!",
                "Bones buy favors. Coins buy another day under this roof.",
                "Deposit enough coins to make rent, and spend bones at Grandma's shop."),
            new Content("Hospitality", "Proper Hospitality!",
                "Restless guests? Rope. Loud guests? Plunger.",
                "Hospitality is much easier with the right equipment."),
            new Content("Sleep", "Beauty Sleep!",
                "Dwarves need their beauty sleep too, even ones as ugly as you.",
                "After 00:00, you can sleep comfortably in your bed. Stay up until 03:00 and you will pass out wherever you happen to be."),
            new Content("Ditch", "Problem Solving!",
                "A clean inn is a respectable inn. What happens behind it is nobody's business.",
                "There's a ditch out back you can use for trash, and anything else you would rather stop looking at. You get the idea."),
        };
    }
}
