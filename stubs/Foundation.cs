// Stand-in for the Windows Runtime's Windows.Foundation (asynchronous operations, typed events),
// which does not run off Windows: only what the SDK calls.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Started,
        Completed,
        Canceled,
        Error
    }

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        // Called when the operation ends, at once if it has already ended
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }

        TResult GetResults();

        TaskAwaiter<TResult> GetAwaiter();
    }

    // An operation that runs as a task
    internal class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly Task<TResult> task;
        private AsyncOperationCompletedHandler<TResult> completed;

        internal AsyncOperation(Task<TResult> task)
        {
            this.task = task;
        }

        internal AsyncOperation(TResult result) : this(Task.FromResult(result))
        {
        }

        internal AsyncOperation(Exception error) : this(Task.FromException<TResult>(error))
        {
        }

        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get { return completed; }
            // Setting it again here replaces the handler and reports once more, whereas Windows
            // Runtime operations accept only one Completed assignment and throw on a second.
            set
            {
                completed = value;
                if (task.IsCompleted)
                {
                    Report(value);
                }
                else
                {
                    task.ContinueWith(t => Report(value));
                }
            }
        }

        private void Report(AsyncOperationCompletedHandler<TResult> handler)
        {
            AsyncStatus status = task.IsCompletedSuccessfully ? AsyncStatus.Completed : task.IsCanceled ? AsyncStatus.Canceled : AsyncStatus.Error;
            handler?.Invoke(this, status);
        }

        public TResult GetResults()
        {
            return task.GetAwaiter().GetResult();
        }

        public TaskAwaiter<TResult> GetAwaiter()
        {
            return task.GetAwaiter();
        }
    }
}
