/*
 * Keeps a static registry of enabled boxes that hide what is inside them once every listed opening
 * is shut. ConcealsSightOf returns true when any closed box holds the source position, the
 * source's transform or the controller holding the source. Destroyed entries are pruned before
 * each lookup.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Perception
{
	/// <summary>
	/// A closed interior that occludes sight.
	/// </summary>
	public sealed class SightConcealmentVolume : MonoBehaviour
	{
		static readonly List<SightConcealmentVolume> Active = new List<SightConcealmentVolume>();

		[Tooltip("Every opening that must be shut before the interior is hidden. A double wardrobe has both doors here.")]
		[SerializeField] Gameplay.Door[] openings;
		[SerializeField] Vector3 center = new Vector3( 0f, .9f, .05f );
		[SerializeField] Vector3 size = new Vector3( 1.35f, 1.8f, .8f );

		public bool IsClosed
		{
			get
			{
				// A volume with no openings listed never counts as closed, so it never conceals.
				if ( openings == null || openings.Length == 0 )
					return false;
				for ( int index = 0; index < openings.Length; index++ )
					if ( !openings[index] || openings[index].IsOpen )
						return false;
				return true;
			}
		}

		void OnEnable()
		{
			// Stops a volume from being registered twice.
			if ( !Active.Contains( this ) )
				Active.Add( this );
		}

		void OnDisable() => Active.Remove( this );

		void OnDestroy() => Active.Remove( this );

		public bool Contains( Vector3 worldPosition )
		{
			// Works in local units, so the box follows the transform's position, rotation and
			// scale.
			var local = transform.InverseTransformPoint( worldPosition ) - center;
			// Negative sizes act like positive ones. The default size gives half-extents of .675,
			// .9 and .4, and points exactly on a face count as inside.
			var half = new Vector3( Mathf.Abs( size.x ), Mathf.Abs( size.y ), Mathf.Abs( size.z ) ) * .5f;
			return Mathf.Abs( local.x ) <= half.x &&
				   Mathf.Abs( local.y ) <= half.y &&
				   Mathf.Abs( local.z ) <= half.z;
		}

		public static bool ContainsAny( Vector3 worldPosition )
		{
			// Destroyed volumes can stay in the static list, so they are removed first.
			Prune();
			for ( int index = 0; index < Active.Count; index++ )
				if ( Active[index].Contains( worldPosition ) )
					return true;
			return false;
		}

		/// <summary>
		/// Whether a closed interior either contains the actual source or is what that
		/// source's observable holder has disappeared into.
		/// </summary>
		public static bool ConcealsSightOf( GameObject source, Vector3 sourcePosition )
		{
			Prune();
			var holder = HolderOf( source );
			for ( int index = 0; index < Active.Count; index++ )
			{
				var volume = Active[index];
				if ( !volume.IsClosed )
					continue;

				var sourceInside = volume.Contains( sourcePosition ) ||
					( source && volume.Contains( source.transform.position ) );
				var holderInside = holder && volume.Contains( holder.transform.position );
				// Closed is passed as true because open volumes were already skipped.
				if ( ShouldConceal( true, sourceInside, holderInside ) )
					return true;
			}
			return false;
		}

		public static bool ShouldConceal( bool closed, bool sourceInside, bool holderInside ) =>
			closed && ( sourceInside || holderInside );

		static Interaction.InteractionController HolderOf( GameObject source )
		{
			if ( !source )
				return null;
			// A controller on the source or one of its ancestors is the holder. Otherwise the
			// holder is the primary holder of the item the source belongs to, if there is one.
			var direct = source.GetComponentInParent<Interaction.InteractionController>();
			if ( direct )
				return direct;
			var item = source.GetComponentInParent<Physical.PhysicalItem>();
			return item ? item.PrimaryHolder : null;
		}

		static void Prune() => Active.RemoveAll( volume => !volume );
	}
}
