// Replacement for PurrNet: the packing attributes ([RegisterPackers], [GeneratedByIL]).
using System;

namespace PurrNet.Packing
{
    /// <summary>Marks a static method of a static class that PackerRegistry calls at start-up, highest priority first.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RegisterPackersAttribute : UnityEngine.Scripting.PreserveAttribute
    {
        public RegisterPackersAttribute(int priority = 0) { this.priority = priority; }

        public int priority { get; }
    }

    /// <summary>Marks code written by the library's generator.</summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class GeneratedByILAttribute : Attribute { }
}
