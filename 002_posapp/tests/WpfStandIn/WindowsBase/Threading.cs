// Test stand-in for WPF's dispatcher types (see WindowsBase.csproj). A test process has no UI thread:
// the dispatcher runs work at once on the calling thread.
using System;
using System.Threading.Tasks;

namespace System.Windows.Threading
{
    public enum DispatcherPriority { Inactive = 0, SystemIdle, ApplicationIdle, ContextIdle, Background, Input, Loaded, Render, DataBind, Normal, Send }

    public class DispatcherOperation
    {
        public Task Task { get; } = Task.CompletedTask;
        public System.Runtime.CompilerServices.TaskAwaiter GetAwaiter() => Task.GetAwaiter();
    }

    public sealed class Dispatcher
    {
        public bool CheckAccess() => true;
        public bool HasShutdownStarted => false;
        /// <summary>
        /// Each BeginInvoke overload runs the delegate through DynamicInvoke before returning, so
        /// the work is done and any exception reaches the caller wrapped in
        /// TargetInvocationException. The priority is ignored. Invoke and InvokeAsync call the
        /// delegate directly, so their exceptions stay unwrapped.
        /// </summary>
        public DispatcherOperation BeginInvoke(Delegate method, params object[] args) { method.DynamicInvoke(args); return new DispatcherOperation(); }
        public DispatcherOperation BeginInvoke(DispatcherPriority priority, Delegate method) { method.DynamicInvoke(); return new DispatcherOperation(); }
        public DispatcherOperation BeginInvoke(Delegate method, DispatcherPriority priority, params object[] args) { method.DynamicInvoke(args); return new DispatcherOperation(); }
        public void Invoke(Action callback) => callback();
        public TResult Invoke<TResult>(Func<TResult> callback) => callback();
        public DispatcherOperation InvokeAsync(Action callback) { callback(); return new DispatcherOperation(); }
    }

    public abstract class DispatcherObject
    {
        /// <summary>
        /// Each DispatcherObject gets its own Dispatcher whose CheckAccess returns true, so code
        /// that checks for the UI thread takes its direct path.
        /// </summary>
        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }
}
