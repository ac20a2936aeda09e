/*
 * Pairs a running Task with the CancellationTokenSource that can stop it, so callers can request
 * cancellation, block until the task ends and read its outcome as a SettlementState.
 * CancellationToken hands out the token of the same source that Cancel signals, so code inside the
 * task sees the request through it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace Brivato.Internal
{
    internal class SettlementTask
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        public readonly Task Task;
        readonly CancellationTokenSource cts;

        public CancellationToken CancellationToken
        {
            get { return cts.Token; }
        }

        public SettlementTask(Task task, CancellationTokenSource cts)
        {
            Task = task;
            this.cts = cts;
        }

        public TaskStatus Status
        {
            get { return Task.Status; }
        }

        internal void Cancel()
        {
            cts.Cancel();
        }

        public SettlementState SettlementState
        {
            get
            {
                var ts = Status;
                switch (ts)
                {
                    case TaskStatus.Created:
                    case TaskStatus.WaitingForActivation:
                    case TaskStatus.WaitingToRun:
                    case TaskStatus.Running:
                    case TaskStatus.WaitingForChildrenToComplete:
                        return SettlementState.Running;
                    case TaskStatus.Faulted:
                        // A task that throws OperationCanceledException itself, instead of ending
                        // through its token, lands in Faulted, so the first inner exception is
                        // checked to still report such a task as Cancelled.
                        if (Task.Exception.InnerException is OperationCanceledException)
                            return SettlementState.Cancelled;
                        else
                            return SettlementState.Failed;
                    case TaskStatus.RanToCompletion:
                        return SettlementState.CompletedSuccessfully;
                    case TaskStatus.Canceled:
                        return SettlementState.Cancelled;
                }

                // Reached only if Status holds a value outside the cases above; it is logged and
                // counted as a failure.
                logger.Warn("Неизвестное состояние выполнения операции Settlement: {0}", ts);

                return SettlementState.Failed;
            }
        }

        internal void Wait()
        {
            Task.Wait();
        }
    }
}
