/*
 * Inspector-serializable contract load: a prefab paired with an integer count and value.
 */
using System;
using UnityEngine;

namespace Lorrenix
{
    [Serializable]
    public struct LorrenixContractLoad
    {
        public GameObject prefab;
        public int count;
        public int value;
    }
}
