/*
 * Runs queued Action jobs on a fixed set of background threads that share one lock, one priority
 * queue and a count of busy workers. Add puts a job in the queue under the lock and pulses one
 * waiting worker. Consume takes the highest-priority job, runs it outside the lock and logs any
 * exception. When a queue size is given, a semaphore caps the jobs that are queued or running, so
 * Add blocks when that cap is reached. IsBusy, Wait and Flush poll the queue and the busy count,
 * and Shutdown queues one null job per worker to end each thread.
 */
using System;
using System.Threading;
using Evlavia.Diagnostics;

namespace Evlavia.Threading.ParallelWork
{
    public class CParallelWorkQueue
    {
        private readonly Object _locker;
        private Thread[] _workers;
        private SemaphoreSlim _semaphore;
        private CPriorityQueue<Action> _itemQ;
        private int _maxQueueSize;
        /// <summary>
        /// Counts workers not parked in Monitor.Wait; it is changed only under _locker.
        /// </summary>
        private volatile int _numWorkersWorking;

        public CParallelWorkQueue(int workerCount, int queueSize)
        {
            _locker = new Object();
            _itemQ = new CPriorityQueue<Action>();
            _numWorkersWorking = 0;
            if(workerCount < 1) workerCount = 1;
            _workers = new Thread[workerCount];
            for(int i = 0; i < workerCount; ++i)
            {
                // Each worker counts as working until its Consume first reaches the wait, so
                // IsBusy reports true right after construction until every thread has gone idle.
                lock(_locker) { ++_numWorkersWorking; }
                (_workers[i] = new Thread(this.Consume)).Start();
            }
            if(queueSize > 0)
            {
                // Permits cover running jobs as well as waiting ones: with 4 workers and queueSize
                // 10 there are 14 permits, so the 15th pending Add blocks until a job finishes.
                _maxQueueSize = workerCount + queueSize;
                _semaphore = new SemaphoreSlim(_maxQueueSize);
            }
            else
            {
                _maxQueueSize = 0;
                _semaphore = null;
            }
        }
        public CParallelWorkQueue(int workerCount) : this(workerCount, 0) { }
        /// <summary>
        /// The default uses one worker more than the processor count.
        /// </summary>
        public CParallelWorkQueue() : this(System.Environment.ProcessorCount + 1) { }

        public bool IsBusy()
        {
            lock(_locker)
            {
                if(!_itemQ.IsEmpty) return true;
                if(_numWorkersWorking > 0) return true;
            }
            return false;
        }
        public bool AreBusy(CParallelWorkQueue other)
        {
            lock(_locker)
            {
                if(!_itemQ.IsEmpty) return true;
                if(_numWorkersWorking > 0) return true;
            }
            // The other queue is asked after this queue's lock is let go, so two callers asking
            // in opposite orders cannot deadlock.
            return other.IsBusy();
        }
        public bool AreBusy(CParallelWorkQueue first, CParallelWorkQueue second)
        {
            lock(_locker)
            {
                if(!_itemQ.IsEmpty) return true;
                if(_numWorkersWorking > 0) return true;
            }
            return first.AreBusy(second);
        }
        public void Wait() // Blocks caller until all queued work is completed.
        {
            while(IsBusy()) System.Threading.Thread.Sleep(10);
        }
        public bool Wait(int maxMillisecondsToWait) // Blocks caller for a maximum number of milliseconds if this queue is busy. Returns whether block was exceeded.
        {
            DateTime abortTime = DateTime.Now.AddMilliseconds(maxMillisecondsToWait);
            if(!this.IsBusy()) { return false; }
            // Checks every 50 ms and returns true only when the deadline passes with the queue
            // still busy.
            do { System.Threading.Thread.Sleep(50); if(!this.IsBusy()) { return false; } } while(DateTime.Now < abortTime);
            return true; // Aborted due to timeout.
        }
        public void Shutdown(bool waitForWorkers = true) // Terminates all workers.
        {
            // Null jobs take no semaphore permit and go in at priority 0, the lowest, so pending
            // higher-priority jobs and earlier priority-0 jobs run first; each worker exits on the
            // one null it takes.
            foreach(var worker in _workers) Add(null, 0);
            if(waitForWorkers) foreach(var worker in _workers) worker.Join();
        }
        public void Flush() // Control is returned when all currently in use workers are finished, which could take some time for long-running tasks.
        {
            if(_semaphore == null) { while(IsBusy()) System.Threading.Thread.Sleep(10); }
            else
            {
                int numRemoved = 0;
                // Each Wait takes a permit that a finishing job releases, or gives up after 10 ms,
                // so this loops until the queue is idle; the permits taken are then given back.
                while(IsBusy()) { if(_semaphore.Wait(10)) ++numRemoved; }
                while(numRemoved-- > 0) _semaphore.Release();
            }
        }
        public void Add(Action item, byte priority = 0) // If item is null, worker terminates. This should not be called after Shutdown. Blocks caller if queue is bounded and full.
        {
            if(item != null && _semaphore != null) _semaphore.Wait();
            lock(_locker)
            {
                _itemQ.Enqueue(item, priority);
                // Wakes one worker blocked in Consume.
                Monitor.Pulse(_locker);
            }
        }
        private void Consume() // Works off queued work
        {
            while(true)
            {
                Action item;
                lock(_locker)
                {
                    // Monitor.Wait releases the lock while sleeping, so Add can enqueue and pulse.
                    --_numWorkersWorking; //No longer working.
                    while(_itemQ.IsEmpty) Monitor.Wait(_locker);
                    item = _itemQ.Dequeue();
                    ++_numWorkersWorking; // Now working.
                }
                if(item == null) 
                {
                    // No more work. Resume termination sequence.
                    lock(_locker) { --_numWorkersWorking; }
                    return; 
                } 
                try
                {
                    item();
                }
                catch(Exception e) {
                    // A failed job is logged and the worker keeps looping.
                    BriansDiagnostics.LogError(e);
                }
                // The permit is also returned after a failed job, since the catch does not leave
                // the loop.
                if(_semaphore != null) _semaphore.Release();
            }
        }
    }
}
