using System;
using Gameplay;
using UnityEngine;

namespace Debugging
{
    /// <summary>
    /// Serializable pairing of an inspector label with an objective
    /// requirement. The label is presentation-only; gameplay logic reads the
    /// requirement.
    /// </summary>
    [Serializable]
    public struct PrototypeRequirementRow
    {
        /// <summary>
        /// Shown in the inspector only; gameplay ignores it.
        /// </summary>
        public string label;
        /// <summary>
        /// The requirement gameplay logic actually evaluates.
        /// </summary>
        public ObjectiveRequirement requirement;
    }
}
