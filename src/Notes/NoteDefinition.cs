/*
 * Stores a note's title, body and optional surface texture as an asset, and turns the body and its
 * styled character ranges into rich text. Format splits the text into runs of characters that
 * share one combined style. It wraps each run in color, bold, italic and no-break tags, and
 * escapes opening angle brackets so authored text cannot open tags.
 */
using UnityEngine;

namespace Notes
{
	/// <summary>
	/// One page of legible handwriting.
	/// </summary>
	[CreateAssetMenu( menuName = "Project S/Notes/Note" )]
	public sealed class NoteDefinition : ScriptableObject
	{
		[SerializeField] string title;
		[SerializeField, TextArea( 2, 8 )] string body;

		/// <summary>Optional pre-baked surface texture.</summary>
		[SerializeField] Texture2D bakedSurface;

		/// <summary>
		/// Unset strings read as empty, so callers never get null.
		/// </summary>
		public string Title => title ?? string.Empty;

		public string Body => body ?? string.Empty;

		public Texture2D BakedSurface => bakedSurface;

		[System.Flags]
		public enum InkStyle : byte
		{
			Normal = 0,
			Bold = 1 << 0,
			Reference = 1 << 1,
			Control = 1 << 2,
			Critical = 1 << 3,

			/// <summary>
			/// Keep a bold reference's blue rather than the plain ink.
			/// A critical span still uses red.
			/// </summary>
			PreserveReferenceColor = 1 << 4,
		}

		[System.Serializable]
		public struct InkSpan
		{
			public int start;
			public int length;
			public InkStyle style;
		}

		[SerializeField] InkSpan[] formatting = System.Array.Empty<InkSpan>();

		public InkSpan[] Formatting => formatting ?? System.Array.Empty<InkSpan>();

		public string FormattedBody => Format( Body, Formatting );

		public static string Format( string text, InkSpan[] spans )
		{
			// Merges the styles of every span covering the index. A span with zero or negative
			// length covers nothing.
			InkStyle Style( int index )
			{
				var style = InkStyle.Normal;
				if ( spans != null )
					foreach ( var span in spans )
						if ( index >= span.start && index - span.start < span.length )
							style |= span.style;
				return style;
			}

			text = text ?? string.Empty;
			var output = new System.Text.StringBuilder();
			for ( int index = 0; index < text.Length; )
			{
				var style = Style( index );
				int end = index + 1;
				// The run grows while the next character has the same combined style. With text
				// "abcd" and one Bold span at start 1, length 2, the runs are "a", "bc" and "d".
				while ( end < text.Length && Style( end ) == style )
					end++;

				bool control = ( style & InkStyle.Control ) != 0;
				bool loud = control || ( style & InkStyle.Bold ) != 0;
				// Critical takes precedence. Otherwise control text, and reference text that is
				// either not bold or marked to keep its color, gets "#409BC5". Everything else
				// gets plain ink.
				string color = ( style & InkStyle.Critical ) != 0 ? "#AD2424" :
							   control || ( ( style & InkStyle.Reference ) != 0 &&
										 ( !loud || ( style & InkStyle.PreserveReferenceColor ) != 0 ) ) ? "#409BC5" :
							   "#16120F";
				if ( control )
					output.Append( "<nobr>" );
				output.Append( "<color=" ).Append( color ).Append( '>' );
				if ( loud )
					output.Append( "<b>" );
				if ( control )
					output.Append( "<i>" );
				output.Append( text.Substring( index, end - index )
							   .Replace( "<", "<noparse><</noparse>" ) );
				if ( control )
					output.Append( "</i>" );
				if ( loud )
					output.Append( "</b>" );
				output.Append( "</color>" );
				if ( control )
					output.Append( "</nobr>" );
				index = end;
			}
			// With no spans, the text comes back unchanged and without tags.
			return spans != null && spans.Length > 0 ? output.ToString() : text;
		}
	}
}
