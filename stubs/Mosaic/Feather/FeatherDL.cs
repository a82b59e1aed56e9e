// Replacement for Mosaic Feather (dependency location): FeatherDL, the unbind chain, AnySafe and this.Inject().
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mosaic.Feather.Runtime.DependencyLocation
{
    public static class FeatherDL
    {
        public static Bucket CreateBucket(Scene scene) => FeatherContainer.GetOrCreate(scene);

        public static void DisposeBucket(Scene scene) => FeatherContainer.Dispose(scene);

        // Every live binding assignable to T, default bucket first, then scene buckets in creation order.
        public static IReadOnlyList<T> Resolve<T>() => FeatherContainer.ResolveAll<T>();

        public static UnbindRequest<T> Unbind<T>() => new();
    }

    public sealed class UnbindRequest<T>
    {
        object bucketIdentifier;

        public UnbindRequest<T> FromBucket(object identifier)
        {
            bucketIdentifier = identifier;
            return this;
        }

        public void Unbind()
        {
            if (bucketIdentifier == null)
                FeatherContainer.Default.Unbind(typeof(T));
            else
                FeatherContainer.Find(bucketIdentifier)?.Unbind(typeof(T));
        }
    }

    public static class FeatherResolveExtensions
    {
        // The first element that is not null (destroyed engine objects count as null), or default.
        public static T AnySafe<T>(this IEnumerable<T> values)
        {
            if (values == null) return default;
            foreach (var value in values)
                if (value is Object unityObject ? unityObject != null : value != null)
                    return value;
            return default;
        }
    }
}

namespace Mosaic.Feather.Runtime.DependencyInjection.Extensions
{
    public static class InjectionExtensions
    {
        // Fills the [Inject] fields of the component that are still empty; a dependency bound later fills them then.
        public static void Inject(this MonoBehaviour target) => FeatherContainer.Inject(target);
    }

    // Code that imports only Mosaic.Feather.Runtime.DependencyInjection.Attributes writes [Injection.Inject]; a using
    // cannot reach the namespace ...Attributes.Injection that way, so this type spells the same attribute.
    public static class Injection
    {
        public sealed class InjectAttribute : Attributes.Injection.InjectAttribute
        {
        }
    }
}
