// Replacement for Mosaic Feather (dependency injection): the [Inject] and [Provide] attributes, BucketMode and IDependency.
using System;

namespace Mosaic.Feather.Runtime.Abstractions.Dependency
{
    // Marks a class whose instances are provided through [Provide] methods.
    public interface IDependency
    {
    }
}

namespace Mosaic.Feather.Runtime.DependencyInjection.Abstractions.Attributes
{
    public enum BucketMode
    {
        // Binds into the default (application-wide) bucket, FeatherSettings.DefaultBucketIdentifier.
        Default
    }
}

namespace Mosaic.Feather.Runtime.DependencyInjection.Attributes.Injection
{
    // A field filled from the container by this.Inject(), or when the container discovers its component.
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class InjectAttribute : Attribute
    {
    }
}

namespace Mosaic.Feather.Runtime.DependencyInjection.Attributes.Provision
{
    using Mosaic.Feather.Runtime.DependencyInjection.Abstractions.Attributes;

    // A parameterless method whose result is bound (under its return type) once its component has awoken in a scene with a bucket.
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ProvideAttribute : Attribute
    {
        public BucketMode Mode { get; }
        public ProvideAttribute(BucketMode mode = BucketMode.Default) => Mode = mode;
    }
}

namespace Mosaic.Feather.Runtime.Settings
{
    public static class FeatherSettings
    {
        public static string DefaultBucketIdentifier => "Default";
    }
}
