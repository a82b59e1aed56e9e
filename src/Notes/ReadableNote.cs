using Gameplay;
using Interaction;
using Physical;
using TMPro;
using UnityEngine;

namespace Notes
{
	/// <summary>
	/// Fills a card prefab with authored handwritten text.
	/// </summary>
	[ExecuteAlways]
	public sealed class ReadableNote : MonoBehaviour
	{
		[SerializeField] NoteDefinition definition;
		[SerializeField] TMP_Text titleLabel;
		[SerializeField] TMP_Text bodyLabel;
		float readingBlend;
		float readingVelocity;

		public NoteDefinition Definition => definition;

		/// <summary>
		/// Returns the current distance while sharing the reading-posture smoother.
		/// </summary>
		public float ReadingDistance( float restingScale, bool reading, float deltaTime )
		{
			// Time is clamped to zero so a negative delta cannot move the blend; 0.12 s is the
			// smoothing time.
			readingBlend = Mathf.SmoothDamp( readingBlend, reading ? 1f : 0f, ref readingVelocity, .12f, Mathf.Infinity, Mathf.Max( 0f, deltaTime ) );
			// Fully reading brings it to three quarters of the resting value, e.g. 2.0 eases to
			// 1.5.
			return Mathf.Lerp( restingScale, restingScale * .75f, readingBlend );
		}

		public void ResetReadingPose()
		{
			readingBlend = 0f;
			readingVelocity = 0f;
		}

		void OnDisable() => ResetReadingPose();

		/// <summary>
		/// Clears the reading pose whenever the note is not held by its holder.
		/// </summary>
		void LateUpdate()
		{
			// Under ExecuteAlways this also runs in the editor, where there is no holder to check.
			if ( !Application.isPlaying )
				return;
			var item = GetComponent<PhysicalItem>();
			var holder = item ? item.PrimaryHolder : null;
			if ( !holder || holder.HeldItem != item )
				ResetReadingPose();
		}

		void Awake()
		{
			Apply();
		}

		void OnValidate()
		{
			Apply();
		}

		public void Apply()
		{
			// A tiny contact offset suits a thin card collider.
			var card = GetComponent<BoxCollider>();
			if ( card )
				card.contactOffset = .001f;

			if ( titleLabel )
				titleLabel.text = definition ? definition.Title : string.Empty;
			if ( bodyLabel )
				bodyLabel.text = definition ? definition.FormattedBody : string.Empty;
		}
	}
}
