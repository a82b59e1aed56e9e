/*
 * An empty MonoBehaviour that adds no data or behaviour.
 */
using UnityEngine;
namespace Lorrenix{
public sealed class LorrenixLand : MonoBehaviour {}
}
