using System;
using System.Timers;
using System.Threading;
using System.Collections.Generic;

namespace FenriRix
{

        /// <summary>
        /// Provides a set of methods for for composing asynchronous operations.
        /// like Then, CallBack
        /// The feature is same as Parse Task .
        /// 2014-11-26
        /// </summary>
        public class TaltatroTask
        {
            private TaltatroTaskDispatcher.TaltatroTaskDelegate mCallback = null;
            private string mCallbackDispatcherName = null;
            private object mLocker = new object();
            /// <summary>
            /// Holds delegates and boxed int delays in chain order; an entry is found by its
            /// position.
            /// </summary>
            private LinkedList<object> mTasks = new LinkedList<object>();
            private object mCurrentTask = null;
            private bool mIsCompleted = false;
            private bool mIsRunning = false;
            private bool mIsCancelled = false;
            private int mCurrentIndex = 0;

            private TaltatroTask(TaltatroTaskDispatcher.TaltatroTaskDelegate func)
            {
                mTasks.AddFirst(func);
                mCallback = null;
            }

            private TaltatroTask()
            {
            }

            public static TaltatroTask create(TaltatroTaskDispatcher.TaltatroTaskDelegate func)
            {
                return new TaltatroTask(func);
            }

            /// <summary>
            /// Adds a method to be executed after the task successfully completes.  
            /// <param name="func">The method that will be executed after the task is completed.</param>
            /// <returns>A Task chained to a previous one.</returns>
            public TaltatroTask then(TaltatroTaskDispatcher.TaltatroTaskDelegate func)
            {
                mTasks.AddLast(func);

                return this;
            }
            /// <summary>
            /// Set delaytime between last task and after one
            /// <param name="millisecond">The delaytime that will be add after the last task is completed.</param>
            /// <returns>A Task chained to a previous one.</returns>
            public TaltatroTask delay(int millisecond)
            {
                // The delay is stored as a boxed int in the same list, and nextTask adds it to the
                // wait before the next step.
                mTasks.AddLast(millisecond);

                return this;
            }

            /// <sSummary>
            /// Set callback for the task, it will be called when task is completed.
            /// <param name="task">Callback function</param>
            /// <param name="dispatcherName">Task Dispatcher name(MainThread, BackgroundThread)</param>
            /// Return Task itself
            public TaltatroTask callback(TaltatroTaskDispatcher.TaltatroTaskDelegate task, string dispatcherName)
            {
                if (mCallback != null)
                {//not allow to reset callback.
                    return this;
                }
                mCallback = task;
                mCallbackDispatcherName = dispatcherName;
                return this;
            }
            /// <sSummary> use to get "Main thread" callback for the task,            
            ///Return Task itself
            public TaltatroTask callback(TaltatroTaskDispatcher.TaltatroTaskDelegate runnable)
            {
                // Uses the caller's dispatcher. If the caller is not on a dispatcher, no callback
                // is set and the task is returned unchanged.
                TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher();
                if (taskDispatcher == null)
                {
                    return this;
                }

                return this.callback(runnable, taskDispatcher.TaskDispatcherName);
            }


            /// <summary>
            /// Run the tasks in the given background dispatcher.
            /// <param name="dispatcherName">The name of TaltatroTaskDispatcher.</param>
            /// <returns>The Boolean object that indicates whether the task is completed or not.</returns>
            public bool runInBackground(string dispatcherName)
            {
                //not allow to run more than once.
                if (mIsCompleted || mIsRunning)
                {
                    return false;
                }

                TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.GetTaskDispatcher(dispatcherName);
                if (taskDispatcher == null)
                {
                    return false;
                }

                // mIsRunning is set before queuing, so a second call returns false. A null
                // mCurrentTask makes the chain start from the first entry.
                mIsRunning = true;
                mCurrentTask = null;
                return taskDispatcher.enqueueTask(() =>
                {
                    nextTask();
                });

            }
            /// <summary>
            /// Block current thread until the Task is done.  Avoid Call this API in Main thread in Unity
            /// <param name="dispatcherName">The name of TaltatroTaskDispatcher.</param>
            /// <returns>The Boolean object that indicates whether the method run is successful or not.</returns>
            public bool runAndWait(string dispatcherName)
            {
                bool ret = true;
                ret = runInBackground(dispatcherName);
                if (!ret)
                    return ret;

                return waitTask();
            }
            /// <summary>
            ///  Wait until the task is completed
            /// <returns>The Boolean object that indicates whether the method run is successful or not.</returns>
            public bool waitTask()
            {
                bool ret = true;
                // Flags are read under the same lock that finishTask pulses.
                Monitor.Enter(mLocker);
                if (mIsCompleted || !mIsRunning)
                {//already running done, or not executing yet.
                    Monitor.Exit(mLocker);
                    return true;
                }
                try
                {
                    // Wait releases the lock until finishTask calls PulseAll.
                    Monitor.Wait(mLocker);
                }
                catch (Exception e)
                {
                    ret = false;
                    TaltatroLog.log(e.ToString());
                }
                Monitor.Exit(mLocker);
                return ret;
            }
            /// <summary>
            /// Gets a value that indicates whether the task has been cancelled.
            /// 
            /// <value>Whether this task has been cancelled.</value>
            public bool isCancelled { get { return mIsCancelled; } }

            /// <summary>
            /// Gets a value that indicates whether the task has completed.
            /// 
            /// <value>Whether this task has completed. This returns true if the task has faulted or been c
            /// ancelled.</value>
            public bool isCompleted { get { return mIsCompleted; } }

            /// <summary>
            /// Gets a value that indicates whether the task is running.
            /// 
            /// <value>Whether this task is running.</value>
            public bool isRunning { get { return mIsRunning; } }
            /// <summary>
            /// Cancel the tasks flow.
            /// <returns>The Boolean object that indicates whether the method run is successful or not.</returns>
            public bool cancel()
            {
                if (mIsCompleted || !mIsRunning)
                    return false;

                // Only sets a flag. The step now running finishes, and nextTask stops at the next
                // step boundary.
                mIsCancelled = true;
                return true;
            }

            /// <summary>   
            /// Reset flag for tasks, should be used with "callback".             
            /// so it could be re-usable
            public void resetState()
            {
                // mCallback is kept, so a rerun fires the same callback again.
                mIsCompleted = false;
                mIsRunning = false;
                mCurrentTask = null;
                mIsCancelled = false;
            }

            /// <summary>
            /// Clearn the flag for running and trigger callback
            private void finishTask()
            {
                bool needCallback = false;

                // mIsCompleted is read before it is set, so one completion queues the callback at
                // most once.
                if (!mIsCompleted && mCallback != null)
                {
                    //Call the callback 
                    needCallback = true;
                }
                mIsCompleted = true;
                mIsRunning = false;
                mCurrentTask = null;
                // Wakes every thread blocked in waitTask.
                Monitor.Enter(mLocker);
                Monitor.PulseAll(mLocker);
                Monitor.Exit(mLocker);
                if (needCallback)
                {
                    // The callback runs on the dispatcher named when it was set, not on the thread
                    // that ran the chain.
                    TaltatroTaskDispatcher td = TaltatroTaskDispatcher.GetTaskDispatcher(mCallbackDispatcherName);
                    td.enqueueTask(mCallback);
                }
            }

            private void nextTask()
            {
                //already completed by cancel.Just finish it
                if (mIsCompleted)
                {
                    finishTask();
                    return;
                }

                if (mIsCancelled)
                {
                    mCurrentTask = null;
                    mIsRunning = false;
                    finishTask();
                    return;
                }

                bool firstTask = mCurrentTask == null;
                if (firstTask)
                {
                    if (nextTaskObject() == null)
                    {
                        finishTask();
                        return;
                    }

                }

                int delayTime = 0;
                if (ReflectiveFieldHelper.IsNumber(mCurrentTask))
                {
                    //a later delay was already counted when it was reached as the next task
                    if (firstTask)
                        delayTime = (int)mCurrentTask;
                }
                else
                {
                    TaltatroTaskDispatcher.TaltatroTaskDelegate func = (TaltatroTaskDispatcher.TaltatroTaskDelegate)mCurrentTask;
                    try
                    {
                        func();
                    }
                    catch (Exception e)
                    {
                        //a faulted step ends the chain: the task completes and the callback runs
                        TaltatroLog.log(e.ToString());
                        finishTask();
                        return;
                    }
                }

                // Moves to the next entry; a delay entry here adds to the wait. For [a, 200, b]: a
                // runs, the next step is queued 200 ms later, that step passes over the 200, and b
                // runs one step after.
                if (nextTaskObject() == null)
                {
                    finishTask();
                    return;
                }

                if (ReflectiveFieldHelper.IsNumber(mCurrentTask))
                {
                    delayTime += (int)mCurrentTask;
                }


                if (mIsCancelled==true)
                {
                    mCurrentTask = null;
                    mIsRunning = false;
                    finishTask();
                    return;
                }
                // Each step queues the next on the current dispatcher, so the whole chain stays on
                // the dispatcher given to runInBackground.
                TaltatroTaskDispatcher taskDispatcher = TaltatroTaskDispatcher.currentTaskDispatcher();
                if (delayTime > 0)
                {
                     taskDispatcher.enqueueTask(() =>
                     {
                         nextTask();
                     }, delayTime);
                }
                else
                {
                    taskDispatcher.enqueueTask(() =>
                     {
                         nextTask();
                     });
                }
            }
            //Facilitates LinkedList
            private int IndexOf(object item)
            {
                int i = 0;
                for (LinkedListNode<object> node = mTasks.First; node != null; node = node.Next, ++i)
                {
                    if (ReferenceEquals(item, node.Value)) return i;
                }
                return -1;
            }

            //Facilitates LinkedList
            private object At(int index)
            {
                LinkedListNode<object> ret = mTasks.First;
                // Walks index nodes from the front, stopping at Count.
                for (int i = 0; i < index && i < mTasks.Count; i++)
                {
                    ret = ret.Next;
                }
                return ret.Value;
            }

            //Use monthod same as linked list
            //Take care to use this method.  Missing check might cause crash.
            private object nextTaskObject()
            {
                // A null current task restarts the chain at index 0.
                if (mCurrentTask == null)
                {
                    mCurrentIndex = 0;
                    mCurrentTask = mTasks.First.Value;
                }
                else
                {
                    //count positions: the same delegate may stand in the chain more than once
                    int index = mCurrentIndex + 1;
                    // Past the last entry, null is returned, and nextTask treats that as the end
                    // of the chain.
                    if (index <= 0 || index >= mTasks.Count)
                    {
                        return null;
                    }

                    mCurrentIndex = index;
                    mCurrentTask = At(index);
                }
                return mCurrentTask;
            }

        }
}
