/*
 * Runs the dropdown's Start setup during Awake when playing, so it is ready earlier; the flag
 * keeps that setup from running twice.
 */
namespace Settings
{
    using UnityEngine;
    using TMPro;

    public sealed class ReadyDropdown : TMP_Dropdown
    {
        private bool initialized;

        protected override void Awake()
        {
            base.Awake();
            if (Application.isPlaying)
                Initialize();
        }

        protected override void Start()
        {
            Initialize();
        }

        private void Initialize()
        {
            if (initialized)
                return;

            base.Start();
            initialized = true;
        }
    }
}
