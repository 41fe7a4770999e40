/*
 * Runs callbacks on one background thread, fed through posting delegates that RegisterCallBack
 * hands out. Each posted value is tagged with its registration's id and queued. The worker moves
 * all queued items into its own local queue and then takes them in order. It drops each item whose
 * duplicate finder reports a match among the items still waiting, and runs the first one that
 * survives. Values are accepted only between Start and Stop, and Stop discards what is still
 * queued.
 */
using LoggerUtility.Factories;
using LoggerUtility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace NorlaLia.Core.Common
{
    class ThreadedQueue
    {
        /// <summary>
        /// Receives the candidate value, the waiting values from the same registration, and the
        /// waiting values from every registration. Returning true drops the candidate.
        /// </summary>
        public delegate bool DuplicateEntryFinderCallBack<T>(T value, T[] valuesToCompareArray, IEnumerable<Object> allValues);
        public delegate void EntryProcessorCallBack<T>(T value);

#pragma warning disable 1591
        protected static readonly ILogger logger = LoggerFactory.LoggerInstance;
#pragma warning restore 1591

        /// <summary>
        /// One queued entry: the registration id, the type-erased value, and wrappers that cast the
        /// value back to T.
        /// </summary>
        private class ValueInfo
        {
            public Guid _callBackId;
            public Object _value;
            public Func<ValueInfo, IEnumerable<ValueInfo>, bool> _duplicateEntryFinderCallBack;
            public Action<ValueInfo> _entryProcessorCallBack;
        }

        private volatile bool _isStarted;
        private Queue<ValueInfo> _itemQueue;
        private Thread _thread;
        private EventWaitHandle _queueReadyEvent;
        private EventWaitHandle _threadExitEvent;

        public ThreadedQueue()
        {
            _itemQueue = new Queue<ValueInfo>();
        }

        public Action<T> RegisterCallBack<T>(DuplicateEntryFinderCallBack<T> duplicateEntryFinderCallBack, EntryProcessorCallBack<T> entryProcessorCallBack)
        {
            Func<ValueInfo, IEnumerable<ValueInfo>, bool> duplicateEntryFinderCallBackInline = (value, valuesToCompare) =>
            {
                try
                {
                    if (duplicateEntryFinderCallBack != null)
                    {
                        // Only entries with this registration's id are cast to T, so values of
                        // other registrations' types never reach this cast.
                        T[] valuesToCompareArray = valuesToCompare.Where(a => a._callBackId == value._callBackId).Select(i => i._value).ToList().Cast<T>().ToArray();
                        return duplicateEntryFinderCallBack.Invoke((T)value._value, valuesToCompareArray, valuesToCompare.Select(a => a._value).ToList());
                    }
                }
                catch (Exception e)
                {
                    // A finder that throws counts as a match, so the entry is dropped rather than
                    // processed.
                    return true;
                }
                return false;
            };

            Action<ValueInfo> entryProcessorCallBackInline = (value) =>
            {
                try
                {
                    // Exceptions from the processor are swallowed so the worker thread keeps
                    // running.
                    entryProcessorCallBack?.Invoke((T)value._value);
                }
                catch (Exception e)
                {
                }
            };

            Guid callbackId = Guid.NewGuid();

            Action<T> ret = (value) =>
            {
                // Null values are ignored, and values posted while stopped are dropped silently.
                if (value != null)
                {
                    if (_isStarted)
                    {
                        logger?.WriteWarning("_itemQueue count = " + _itemQueue.Count );
                        // With more than 15 queued items the poster sleeps 10 ms once and then
                        // enqueues anyway. This slows posters without bounding the queue.
                        if (_itemQueue.Count > 15)
                        {
                            Thread.Sleep(10);
                        }
                    }
                    lock (this)
                    {
                        // Checked again under the lock, since Stop may have run after the first
                        // check.
                        if (_isStarted)
                        {
                            ValueInfo valueInfo = new ValueInfo();
                            valueInfo._callBackId = callbackId;
                            valueInfo._duplicateEntryFinderCallBack = duplicateEntryFinderCallBackInline;
                            valueInfo._entryProcessorCallBack = entryProcessorCallBackInline;
                            valueInfo._value = value;
                            _itemQueue.Enqueue(valueInfo);
                            // Several Sets on this auto-reset event before the worker waits wake
                            // it only once. That is enough, because each pass drains the whole
                            // queue.
                            _queueReadyEvent.Set();
                        }
                    }

                }
            };
            return ret;
        }

        public void Start()
        {
            lock (this)
            {
                if (!_isStarted)
                {
                    _isStarted = true;

                    // New events are made on each start, since Stop disposes the previous ones.
                    _queueReadyEvent = new AutoResetEvent(false);
                    _threadExitEvent = new ManualResetEvent(false);

                    _thread = new Thread(threadProc);
                    _thread.IsBackground = true;
                    _thread.Name = "ThreadedQueue thread";
                    _thread.Start();
                }
            }
        }

        /// <summary>
        /// Stop thread and abandon all pending items
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                if (_isStarted)
                {
                    _isStarted = false;

                    _threadExitEvent.Set();

                    // wait for thread to exit; the lock is let go meanwhile, since the worker
                    // takes it at the top of each pass
                    Thread thread = _thread;
                    Monitor.Exit(this);
                    try
                    {
                        thread.Join();
                    }
                    finally
                    {
                        Monitor.Enter(this);
                    }

                    // A Start in the meantime has made new events and a new thread, which stay.
                    if (!_isStarted)
                    {
                        _threadExitEvent.Dispose();
                        _threadExitEvent = null;

                        _queueReadyEvent.Dispose();
                        _queueReadyEvent = null;

                        // remove any pending items
                        _itemQueue.Clear();
                    }
                }
            }
        }

        private void threadProc()
        {
            Queue<ValueInfo> processLaterQueue = new Queue<ValueInfo>();

            // Exit comes first, so when both events are signalled WaitAny returns 0 and the thread
            // leaves.
            WaitHandle[] waitHandles = { _threadExitEvent, _queueReadyEvent };

            while (_isStarted)
            {
                lock (this)
                {
                    // The whole shared queue is moved under the lock. Items are then judged and
                    // processed without it, so callbacks do not hold up posters.
                    if (_itemQueue.Count > 0)
                    {
                        ValueInfo vi = _itemQueue.Dequeue();
                        while (vi != null)
                        {
                            processLaterQueue.Enqueue(vi);
                            if (_itemQueue.Count > 0)
                            {
                                vi = _itemQueue.Dequeue();
                                if (vi == null)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }


                ValueInfo item = null;
                // Example: one registration whose finder matches while any same-id value is still
                // waiting, with A1, A2 and A3 queued. A1 and A2 are dropped and A3 runs. If every
                // item is dropped, nothing runs this pass.
                while (processLaterQueue.Count > 0)
                {
                    item = processLaterQueue.Dequeue();
                    if (item != null && item._duplicateEntryFinderCallBack != null && item._duplicateEntryFinderCallBack.Invoke(item, processLaterQueue) == true)
                    { // duplicate found. but continue on, until latest value is found
                        item = null;
                    }
                    else
                    {
                        break;
                    }
                }

                if (item != null && item._entryProcessorCallBack != null)
                {
                    item._entryProcessorCallBack.Invoke(item);
                }


                // The thread waits only once the local queue is empty. Otherwise the loop goes
                // round again and first pulls in newly posted items, so they join the comparison.
                if (processLaterQueue.Count == 0) // wait until there is something in the queue or thread needs shutdown
                {
                    // wait for exit
                    int eventId = WaitHandle.WaitAny(waitHandles);
                    if (eventId == 0)
                    {
                        // exit loop
                        return;
                    }
                }
            }
        }
    }
}
