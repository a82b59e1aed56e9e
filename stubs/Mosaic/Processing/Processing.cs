// Replacement for Mosaic Processing: processables, processes and process providers.
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mosaic.Processing.Runtime.Abstractions;
using UnityEngine;

namespace Mosaic.Processing.Runtime.Abstractions
{
    // One step of a process; the processor awaits it before starting the next one.
    public interface IProcessable
    {
        UniTask ProcessAsync(CancellationToken cancellationToken);
    }

    public interface IProcess
    {
        IEnumerable<IProcessable> GetProcessables();
    }

    public interface IProcessProvider
    {
        IProcess GetProcess();
    }
}

namespace Mosaic.Processing.Runtime
{
    public class Process : IProcess
    {
        readonly List<IProcessable> processables = new();

        public Process AddProcessable(IProcessable processable)
        {
            if (processable != null) processables.Add(processable);
            return this;
        }

        public IEnumerable<IProcessable> GetProcessables() => processables.ToArray();
    }

    // Runs an action synchronously; its exception fails the process.
    public sealed class ActionProcessable : IProcessable
    {
        readonly Action action;

        public ActionProcessable(Action action) => this.action = action;

        public UniTask ProcessAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            action?.Invoke();
            return UniTask.CompletedTask;
        }
    }

    public sealed class AsyncActionProcessable : IProcessable
    {
        readonly Func<CancellationToken, UniTask> action;

        public AsyncActionProcessable(Func<CancellationToken, UniTask> action) => this.action = action;

        public UniTask ProcessAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return action != null ? action(cancellationToken) : UniTask.CompletedTask;
        }
    }

    // Serialized list of provider components (what the inspector would hold); the process is the
    // concatenation of each live provider's process, in list order.
    [Serializable]
    public sealed class ProcessProviderGroup
    {
        [SerializeField] List<MonoBehaviour> providers = new();

        public List<MonoBehaviour> Providers => providers;

        public IProcess GetProcess()
        {
            var process = new Process();
            foreach (var provider in providers)
            {
                if (!provider || provider is not IProcessProvider processProvider) continue;
                var inner = processProvider.GetProcess();
                if (inner == null) continue;
                foreach (var processable in inner.GetProcessables()) process.AddProcessable(processable);
            }
            return process;
        }
    }
}
