/*
 * Ties a FeatherDL bucket to the scene holding this object, creating it in an early-ordered Awake
 * and disposing it when the object is destroyed.
 */
using Mosaic.Feather.Runtime.DependencyLocation;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Creator
{
    [DefaultExecutionOrder(-11000)]
    public sealed class SceneBucketLifetime : MonoBehaviour
    {
        private Scene scene;
        private bool created;

        private void Awake()
        {
            scene = gameObject.scene;
            FeatherDL.CreateBucket(scene);
            created = true;
        }

        private void OnDestroy()
        {
            // Skips disposal when Awake never created the bucket.
            if (!created) return;
            FeatherDL.DisposeBucket(scene);
            created = false;
        }
    }
}
