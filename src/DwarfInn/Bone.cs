/*
 * Empty marker component with no fields or behaviour of its own.
 */
using UnityEngine;

namespace DwarfInn
{
    public sealed class Bone : MonoBehaviour
    {
    }
}
