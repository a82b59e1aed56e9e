// Replacement for Mosaic Processor: runs processables in order and reports progress.
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mosaic.Processing.Runtime.Abstractions;

namespace Mosaic.Processor.Runtime
{
    // An observable float: OnValueChanged fires when Value changes.
    public sealed class ProcessProgress
    {
        float value;

        public event Action<float> OnValueChanged;

        public float Value
        {
            get => value;
            set
            {
                if (this.value == value) return;
                this.value = value;
                OnValueChanged?.Invoke(value);
            }
        }
    }

    public sealed class DefaultProcessor
    {
        public ProcessProgress Progress { get; } = new();

        // Progress goes 0 → 1 in equal steps, one per finished processable, each step taking at least one frame (so
        // what a step shows is on screen for a frame). Cancellation is checked before each step; an exception stops
        // the run and propagates.
        public async UniTask ProcessAsync(List<IProcessable> processables, CancellationToken cancellationToken)
        {
            var steps = processables?.ToArray() ?? Array.Empty<IProcessable>();
            Progress.Value = 0f;
            for (int i = 0; i < steps.Length; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (steps[i] != null) await steps[i].ProcessAsync(cancellationToken);
                Progress.Value = (i + 1) / (float)steps.Length;
                await UniTask.Yield(PlayerLoopTiming.Update, cancellationToken);
            }
            Progress.Value = 1f;
        }
    }
}
