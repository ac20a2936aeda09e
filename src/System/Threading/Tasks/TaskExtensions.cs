/*
 * Adds Unwrap extensions that turn a task returning another task into one task that ends with the
 * inner task's cancellation, faults or result. Each returns a TaskCompletionSource's task at once.
 * A continuation on the outer task copies its failure or, on success, hooks a second continuation
 * onto the inner task. Since TrySetFromTask and the fault handlers use Try setters, the first
 * state set wins and later attempts only return false.
 */
namespace System.Threading.Tasks {
    internal static class TaskExtensions {
        public static Task Unwrap(this Task<Task> task) {
            if(task == null)
                throw new ArgumentNullException("task");

            // Only the AttachedToParent flag carries over: the bitwise AND keeps it when set and
            // otherwise gives None.
            TaskCompletionSource<Task> tcs = new TaskCompletionSource<Task>(task.CreationOptions & TaskCreationOptions.AttachedToParent);

            // Transfer the status of the existing task upon completion
            task.ContinueWith(ta => {
                // Runs once the outer task is done, so its status is final; the OnlyOnFaulted
                // continuation chained after this lambda forwards anything the lambda throws.
                switch(task.Status) {
                    case TaskStatus.Canceled:
                    case TaskStatus.Faulted:
                        tcs.TrySetFromTask(task);
                        break;
                    case TaskStatus.RanToCompletion:
                        // An outer task that completed with a null inner task becomes a
                        // cancellation, since there is no inner task to wait for.
                        if(task.Result == null) {
                            tcs.TrySetCanceled();
                        } else {
                            Task inner = task.Result;
                            // When the inner task finishes, its state is copied across;
                            // ExecuteSynchronously asks for that to run on the completing thread
                            // rather than being scheduled.
                            Task inner_cont = inner.ContinueWith(_ => tcs.TrySetFromTask(task.Result), TaskContinuationOptions.ExecuteSynchronously);
                            // If the copying continuation itself faults, its exception goes to tcs
                            // so the returned task cannot stay pending.
                            inner_cont.ContinueWith(antecedent => { tcs.TrySetException(antecedent.Exception); }, TaskContinuationOptions.OnlyOnFaulted);
                        }
                        break;
                    default:
                        return;
                }
            }, TaskContinuationOptions.ExecuteSynchronously).ContinueWith(antecedent => { tcs.TrySetException(antecedent.Exception); }, TaskContinuationOptions.OnlyOnFaulted);

            return tcs.Task;
        }

        public static Task<TResult> Unwrap<TResult>(this Task<Task<TResult>> task) {
            if(task == null)
                throw new ArgumentNullException("task");

            TaskCompletionSource<TResult> tcs = new TaskCompletionSource<TResult>(task.CreationOptions & TaskCreationOptions.AttachedToParent);

            // Transfer the status of the existing task upon completion
            task.ContinueWith(ta => {
                switch(task.Status) {
                    case TaskStatus.Canceled:
                    case TaskStatus.Faulted:
                        tcs.TrySetFromTask(task);
                        break;
                    case TaskStatus.RanToCompletion:
                        if(task.Result == null) {
                            tcs.TrySetCanceled();
                        } else {
                            Task<TResult> inner = task.Result;
                            Task inner_cont = inner.ContinueWith(_ => tcs.TrySetFromTask(task.Result), TaskContinuationOptions.ExecuteSynchronously);
                            inner_cont.ContinueWith(antecedent => { tcs.TrySetException(antecedent.Exception); }, TaskContinuationOptions.OnlyOnFaulted);
                        }
                        break;
                    default:
                        return;
                }
            }, TaskContinuationOptions.ExecuteSynchronously).ContinueWith(antecedent => { tcs.TrySetException(antecedent.Exception); }, TaskContinuationOptions.OnlyOnFaulted);

            return tcs.Task;
        }

        /// <summary>
        /// Copies a finished task's state into the completion source; a task that has not finished
        /// matches no case, leaves me untouched and yields false.
        /// </summary>
        private static bool TrySetFromTask<TResult>(this TaskCompletionSource<TResult> me, Task source) {
            bool result = false;
            switch(source.Status) {
                case TaskStatus.Canceled:
                    result = me.TrySetCanceled();
                    break;
                case TaskStatus.Faulted:
                    // Passing InnerExceptions rather than the AggregateException keeps the fault
                    // from being wrapped a second time.
                    result = me.TrySetException(source.Exception.InnerExceptions);
                    break;
                case TaskStatus.RanToCompletion:
                    // In the non-generic Unwrap, TResult is Task, so a plain inner Task lands in
                    // the else branch and the result is null.
                    if(source is Task<TResult>) {
                        result = me.TrySetResult(((Task<TResult>)source).Result);
                    } else {
                        result = me.TrySetResult(default(TResult));
                    }
                    break;
            }
            return result;
        }
    }
}
