using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SelmeVex.G4.Utilities
{
	/// <summary>
	/// Utility functions for simplifying the use of the <see cref="Task"/> class.
	/// </summary>
	public static class TaskUtility
	{
        #region Then Chains
        /// <summary>
        /// Executes a task to completion and then executes a Func when task has been run to completion.
        /// </summary>
        /// <typeparam name="TResult">The type of the value passed as an argument to the Func when it executes after the task completes running and the result type of this call.</typeparam>
        /// <typeparam name="TNewResult">The result type of the function to be executed after the task has run to completion.</typeparam>
        /// <param name="task">The task to execute.</param>
        /// <param name="nextAction">The Func to execute when the task completes.</param>
        /// <returns>A task that returns a value of the type returned by the subsequent Func.</returns>
        public static Task<TNewResult> Then<TResult, TNewResult>(this Task<TResult> task, Func<TResult, TNewResult> nextAction)
        {
            // The continuation runs whatever way the task ends, so the outcome is checked inside
            // it.
            return task.ContinueWith(t =>
            {
                // Only a completed task feeds its result forward; faults and cancellations skip
                // nextAction.
                if (task.Status == TaskStatus.RanToCompletion)
                {
                    return nextAction(t.Result);
                }

                // If we didn't have an error handler then throw the exception back to the main thread.
                if (t.Exception != null && t.Exception.InnerException != null)
                {
                    // Rethrowing the inner exception faults the returned task with the original
                    // error rather than a nested AggregateException, so a later Catch can match it
                    // by type.
                    throw t.Exception.InnerException;
                }

                // A cancelled task carries no exception, so the chain goes on with the default
                // value instead of faulting.
                return default(TNewResult);
            });
        }

        /// <summary>
        /// Executes a task to completion and then executes an action when task has been run to completion.
        /// </summary>
        /// <typeparam name="TResult">The type of the value passed as an argument to the Action when it executes after the task completes running.</typeparam>
        /// <param name="task">The task to execute.</param>
        /// <param name="nextAction">The action to execute when the task completes.</param>
        /// <returns>A task that when finished executing the action will be completed.</returns>
        public static Task Then<TResult>(this Task<TResult> task, Action<TResult> nextAction)
        {
            // Same rule as the function form: the action runs only on success, and a fault is
            // passed on.
            return task.ContinueWith(t =>
            {
                if (task.Status == TaskStatus.RanToCompletion)
                {
                    nextAction(t.Result);
                }

                // If we didn't have an error handler then throw the exception back to the main thread.
                if (t.Exception != null && t.Exception.InnerException != null)
                {
                    // A cancelled antecedent reaches neither branch, so the returned task still
                    // completes normally.
                    throw t.Exception.InnerException;
                }
            });
        }

        /// <summary>
        /// Executes a task to completion and then executes a Func when task has been run to completion.
        /// </summary>
        /// <typeparam name="TNewResult">The result type of the function to be executed after the task has run to completion.</typeparam>
        /// <param name="task">The task to execute.</param>
        /// <param name="nextAction">The Func to execute when the task completes.</param>
        /// <returns>A task that returns a value of the type returned by the subsequent Func.</returns>
        public static Task<TNewResult> Then<TNewResult>(this Task task, Func<TNewResult> nextAction)
        {
            // Variant for a task without a result; nextAction takes no argument.
            return task.ContinueWith(t =>
            {
                if (task.Status == TaskStatus.RanToCompletion)
                {
                    // The next result comes only from nextAction because the antecedent has no
                    // value to pass.
                    return nextAction();
                }

                // If we didn't have an error handler then throw the exception back to the main thread.
                if(t.Exception != null && t.Exception.InnerException != null)
                {
                    throw t.Exception.InnerException;
                }

                // Cancellation gives default(TNewResult), for example null for a reference type or
                // 0 for an int.
                return default(TNewResult);
            });
        }

        /// <summary>
        /// Executes a task to completion and then executes an action when task has been run to completion.
        /// </summary>
        /// <param name="task">The task to execute.</param>
        /// <param name="nextAction">The action to execute when the task completes.</param>
        /// <returns>A task that when finished executing the action will be completed.</returns>
        public static Task Then(this Task task, Action nextAction)
        {
            // Variant for a plain task followed by an action.
            return task.ContinueWith(t =>
            {
                if (task.Status == TaskStatus.RanToCompletion)
                {
                    nextAction();
                }

                // If we didn't have an error handler then throw the exception back to the main thread.
                if(t.Exception != null && t.Exception.InnerException != null)
                {
                    // Passing on the inner exception lets a Catch further down the chain see the
                    // real error type.
                    throw t.Exception.InnerException;
                }
            });
        }
        #endregion

        #region Error Chains

        /// <summary>
        /// Attaches an error handler function to a task that specifically handles an exception of the given type.
        /// </summary>
        /// <typeparam name="TResult">The result type of the task and the function.</typeparam>
        /// <typeparam name="TException">The exception type that will be handled by the function.</typeparam>
        /// <param name="task">The task on which to attach the error handler</param>
        /// <param name="nextAction">The action to take when an error of the specified type is encountered.</param>
        /// <returns>A new task that will run when the original task throws an exception of the handled type.</returns>
        public static Task<TResult> Catch<TResult, TException>(this Task<TResult> task, Func<TException, TResult> nextAction) where TException : Exception
        {
            // When the task did not fault, its result passes through unchanged.
            return task.ContinueWith((t) =>
            {
                if (task.Exception == null || t.Exception.InnerException == null)
                {
                    // A cancelled task has no exception, so reading Result here throws and faults
                    // the returned task.
                    return t.Result;
                }

                // Only the first inner exception is tested; any others in the aggregate are
                // ignored.
                var specific = task.Exception.InnerException as TException;
                if (specific != null)
                {
                    // The handler's return value takes the place of the failed task's result.
                    return nextAction(specific);
                }

                // Rethrow if the exception doesn't match what we were expecting.
                throw task.Exception.InnerException;
            });
        }

        /// <summary>
        /// Attaches an error handler function to a task that specifically handles an exception of the given type.
        /// </summary>
        /// <remarks>This method is obsolete because errors attached to a Task should always return a new result.</remarks>
        /// <typeparam name="TResult">The result type of the task.</typeparam>
        /// <typeparam name="TException">The exception type that will be handled by the function.</typeparam>
        /// <param name="task">The task on which to attach the error handler</param>
        /// <param name="nextAction">The action to take when an error of the specified type is encountered.</param>
        /// <returns>A new task that will run when the original task throws an exception of the handled type.</returns>
        [Obsolete("An error handler for a Task<TResult> must return a value of type TResult", true)]
        public static Task Catch<TResult, TException>(this Task<TResult> task, Action<TException> nextAction) where TException : Exception
        {
            // The attribute makes every call a compile error, so this body never runs.
            return null;
        }

        /// <summary>
        /// Attaches an error handler function to a task that specifically handles an exception of the given type.
        /// </summary>
        /// <remarks>This method requires that you use <see cref="System.Threading.Tasks.Task"/> instead of a subclass.</remarks>
        /// <typeparam name="TException">The exception type that will be handled by the function.</typeparam>
        /// <param name="task">The task on which to attach the error handler</param>
        /// <param name="nextAction">The action to take when an error of the specified type is encountered.</param>
        /// <returns>A new task that will run when the original task throws an exception of the handled type.</returns>
        public static Task Catch<TException>(this Task task, Action<TException> nextAction) where TException : Exception
        {
            // Untyped-task version; a handled exception ends the chain as a success.
            return task.ContinueWith((t) =>
            {
                if (task.Exception == null || t.Exception.InnerException == null)
                {
                    return;
                }

                // A subclass of TException also matches, because an as-cast is used.
                var specific = task.Exception.InnerException as TException;
                if (specific != null)
                {
                    nextAction(specific);
                    // Returning here completes the returned task normally, so the error is
                    // swallowed.
                    return;
                }

                // Rethrow if the exception doesn't match what we were expecting.
                throw task.Exception.InnerException;
            });
        }

        /// <summary>
        /// Attaches a general error handler function to a task that runs if an error of any kind is found in the target task.
        /// </summary>
        /// <typeparam name="TResult">The result type of the task and the function.</typeparam>
        /// <param name="task">The task on which to attach the error handler</param>
        /// <param name="nextAction">The action to take when an error of any type is encountered.</param>
        /// <returns>A new task that will run when the original task throws any type of exception.</returns>
        public static Task<TResult> Catch<TResult>(this Task<TResult> task, Func<TResult> nextAction)
        {
            // Catches every exception type, not just one, and replaces the failed result with
            // nextAction's.
            return task.ContinueWith((t) =>
            {
                if (task.Exception == null || t.Exception.InnerException == null)
                {
                    // A successful task passes its result straight through; a cancelled one throws
                    // here.
                    return t.Result;
                }
                // The returned string is discarded; the call has no effect visible here.
                task.Exception.ToFullExceptionString();
                // Any exception thrown by nextAction faults the returned task.
                return nextAction();
            });
        }

        /// <summary>
        /// Attaches a general error handler function to a task that runs if an error of any kind is found in the target task.
        /// </summary>
        /// <param name="task">The task on which to attach the error handler</param>
        /// <param name="nextAction">The action to take when an error of any type is encountered.</param>
        /// <returns>A new task that will run when the original task throws any type of exception.</returns>
        public static Task Catch(this Task task, Action nextAction)
        {
            // Untyped catch-all: every fault is swallowed and nextAction runs once.
            return task.ContinueWith((t) =>
            {
                if (task.Exception == null || t.Exception.InnerException == null)
                {
                    return;
                }

                // The formatted text is dropped; nothing is logged here.
                task.Exception.ToFullExceptionString();
                nextAction();
            });
        }

        /// <summary>
        /// Attaches an error handler function to a task.
        /// </summary>
        /// <remarks>This method is obsolete because errors attached to a Task should always return a new result.</remarks>
        /// <typeparam name="TResult">The result type of the task.</typeparam>
        /// <param name="task">The task on which to attach the error handler</param>
        /// <returns>A new task that will run when the original task throws an exception.</returns>
        [Obsolete("An error handler for a Task<TResult> must return a value of type TResult", true)]
        public static Task Catch<TResult>(this Task<TResult> task)
        {
            // The attribute makes every call a compile error, so this body never runs.
            return null;
        }

        /// <summary>
        /// Attaches an error handler to a task that ignores any error the task ends with.
        /// </summary>
        /// <remarks>This method requires that you use <see cref="System.Threading.Tasks.Task"/> instead of a subclass.</remarks>
        /// <param name="task">The task on which to attach the error handler</param>
        /// <returns>A new task that completes when the original task completes, either with an error or successfully.</returns>
        public static Task Catch(this Task task)
        {
            // The empty continuation completes normally whether the task succeeded, faulted or was
            // cancelled, which marks its exception as observed.
            return task.ContinueWith(t =>
            {
            });
        }

        #endregion // Error Chains

        /// <summary>
        /// Attaches a function that will always run after the task completes, either with an error or successfully.
        /// </summary>
        /// <typeparam name="TResult">The result type of the task.</typeparam>
        /// <param name="task">The task on which to attach the function.</param>
        /// <param name="nextAction">The function to run after the task completes.</param>
        /// <returns>A new task that will run when the original task completes, either with an error or successfully.</returns>
        public static Task<TResult> Always<TResult>(this Task<TResult> task, Action nextAction)
        {
            // nextAction runs before the error is passed on, so it sees every outcome; if it
            // throws, that exception replaces the original one.
            return task.ContinueWith((t) =>
            {
                nextAction();

                if (task.Exception != null && t.Exception.InnerException != null)
                {
                    throw t.Exception.InnerException;
                }

                // Reading Result on a cancelled task throws, so cancellation faults the returned
                // task.
                return t.Result;
            });
        }

        /// <summary>
        /// Attaches a function that will always run after the task completes, either with an error or successfully.
        /// </summary>
        /// <param name="task">The task on which to attach the function.</param>
        /// <param name="nextAction">The function to run after the task completes.</param>
        /// <returns>A new task that will run when the original task completes, either with an error or successfully.</returns>
        public static Task Always(this Task task, Action nextAction)
        {
            // Same ordering as the generic form: the cleanup runs first, then the fault is passed
            // on.
            return task.ContinueWith((t) =>
            {
                nextAction();

                if (task.Exception != null && t.Exception.InnerException != null)
                {
                    throw t.Exception.InnerException;
                }
            });
        }

        /// <summary>
        /// Runs an asynchronous action on each item in turn and collects the items that succeeded and those that failed.
        /// </summary>
        /// <typeparam name="T">The type of the items being processed.</typeparam>
        /// <param name="items">The items to process.</param>
        /// <param name="action">The action that starts the work for a single item.</param>
        /// <param name="exitOn">When to stop processing the remaining items.</param>
        /// <returns>A task that returns the successes and failures of the processed items.</returns>
        public static Task<MultiResult<T>> Chain<T>(IEnumerable<T> items, Func<T, Task> action, ExitCriteria exitOn)
        {
            // Both lists are filled by continuations, but each item is waited on in turn, so they
            // are never written concurrently.
            var successes = new List<T>();
            var failures = new List<Failure<T>>();

            // StartNew runs the loop off the caller's thread, because each item is waited on
            // synchronously.
            return Task.Factory.StartNew(() =>
            {
                foreach (var item in items)
                {
                    bool done = false;

                    // action must return a task that is not null; a null here throws from the
                    // extension call.
                    var itemTask = action(item);
                    itemTask
                        .Then(() =>
                        {
                            successes.Add(item);
                            if (exitOn == ExitCriteria.FirstSuccess)
                            {
                                done = true;
                            }
                        })
                        .Catch<Exception>(err =>
                        {
                            failures.Add(Failure<T>.Create(item, err));
                            if (exitOn == ExitCriteria.FirstFail)
                            {
                                done = true;
                            }
                        })
                        .Wait();

                    if (itemTask.IsCanceled)
                    {
                        failures.Add(Failure<T>.Create(item, new TaskCanceledException(itemTask)));
                        if (exitOn == ExitCriteria.FirstFail)
                        {
                            done = true;
                        }
                    }

                    if (done)
                    {
                        // Leaving early keeps the items that were not reached out of both lists.
                        return;
                    }
                }
            })
            .Catch()
            .Then<MultiResult<T>>(() => new MultiResult<T>(successes, failures));
        }

        /// <summary>
        /// Utility class for reporting on the status of any failure to complete a part of a task chain.
        /// </summary>
        /// <typeparam name="TItem">The type of the item being operated on when the error was thrown.</typeparam>
        public class Failure<TItem>
        {
            /// <summary>
            /// The exception that was thrown.
            /// </summary>
            /// <value>Any instance of the <see cref="Exception"/> class or one of its subclasses.</value>
            public Exception Exception { get; private set; }

            /// <summary>
            /// The item that was being processed when the error was thrown.
            /// </summary>
            public TItem Item { get; private set; }

            /// <summary>
            /// The protected constructor makes Create the public way to build an instance.
            /// </summary>
            protected Failure()
            {
            }

            /// <summary>
            /// Factory method to create new instance of this class.
            /// </summary>
            /// <param name="item">The item throwing the error.</param>
            /// <param name="error">The exception that was thrown.</param>
            /// <returns>A new instance of <see cref="Failure{TItem}"/>.</returns>
            public static Failure<TItem> Create(TItem item, Exception error)
            {
                return new Failure<TItem>
                {
                    Item = item,
                    Exception = error,
                };
            }
        }

        /// <summary>
        /// Class used to report the results of chain errors when they happen.
        /// </summary>
        /// <typeparam name="TItem">The type of the item being operated on when the error was thrown.</typeparam>
        public class MultiResult<TItem>
        {
            /// <summary>
            /// All of the items that were processed successfully.
            /// </summary>
            public IList<TItem> Successes { get; private set; }

            /// <summary>
            /// All of the items that failed to be processed.
            /// </summary>
            /// <value>A List of 0 or more instances of the <see cref="Failure{TItem}"/> class.</value>
            public IList<Failure<TItem>> Failures { get; private set; }

            /// <summary>
            /// Default constructor.
            /// </summary>
            /// <param name="successes">All of the items that were processed successfully.</param>
            /// <param name="faliures">All of the items that failed to be processed.</param>
            public MultiResult(IList<TItem> successes, IList<Failure<TItem>> faliures)
            {
                // The lists are stored as given, not copied.
                this.Successes = successes;
                this.Failures = faliures;
            }

            /// <summary>
            /// Default constructor.
            /// </summary>
            public MultiResult()
            {
                // Starts with empty lists, so AllSuccess is true and AllFail is false.
                this.Successes = new List<TItem>();
                this.Failures = new List<Failure<TItem>>();
            }

            /// <summary>
            /// True if any of the tasks resulted in success.
            /// </summary>
            public bool AnySuccess { get { return this.Successes.Count > 0; } }

            /// <summary>
            /// True if one of more of the tasks failed to complete successfully.
            /// </summary>
            public bool AnyFail { get { return this.Failures.Count > 0; } }

            /// <summary>
            /// True if all of the tasks resulted in success and no errors.
            /// </summary>
            public bool AllSuccess { get { return this.Failures.Count == 0; } }

            /// <summary>
            /// True if no tasks resulted in success and all tasks failed.
            /// </summary>
            public bool AllFail { get { return this.Failures.Count > 0 && this.Successes.Count == 0; } }
        }

        /// <summary>
        /// Tells the <see cref="TaskUtility.Chain{T}"/> method at what point to stop executing any
        /// additional tasks it still has to work on.
        /// </summary>
        public enum ExitCriteria
        {
            /// <summary>
            /// Run all of the tasks before exiting.
            /// </summary>
            AllDone,

            /// <summary>
            /// Exit as soon as an error is found in one of the later tasks.
            /// </summary>
            FirstFail,

            /// <summary>
            /// Exit as soon as a task in the chain completes successfully.
            /// </summary>
            FirstSuccess,
        }

        /// <summary>
        /// Tells at what point an exception should be thrown if any of the tasks being executed fail.
        /// </summary>
        public enum ThrowCriteria
        {
            /// <summary>
            /// Throw if any of the tasks fail.
            /// </summary>
            AnyFail,

            /// <summary>
            /// Throw if all of the tasks fail.
            /// </summary>
            AllFail,

            /// <summary>
            /// Never throw, even if all tasks fail.
            /// </summary>
            None,
        }
    }
}
