/*
 * Exercises the Evlavia threading library with real threads, sleeps and timeouts. It covers thread
 * objects guarded by named mutexes, small action helpers, expiring values, recurring maintenance
 * tasks, a copying dictionary, a thread-safe list, a priority queue and a bounded parallel work
 * queue. The shared xUnit collection keeps these tests from running alongside each other.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Evlavia.Threading;
using Evlavia.Threading.Actions;
using Evlavia.Threading.ParallelWork;
using Xunit;

namespace DradaRio.Tests
{
    [Collection("Library")]
    public class ThreadingTests
    {
        /// <summary>
        /// Records whether the body ran and whether ThreadCompleted was called, so a skipped body
        /// can be told apart from an unfinished thread. Errored exposes the protected HasErrored.
        /// </summary>
        class Worker : CThreadObject
        {
            public bool Ran, Completed;
            readonly Action _work;
            public Worker(string name, MutexBehaviour behaviour, Action work = null) : base(name, false, ThreadPriority.Normal, behaviour) { _work = work; }
            protected override void Execute() { Ran = true; _work?.Invoke(); }
            protected override void ThreadCompleted() { Completed = true; }
            public bool Errored => HasErrored;
        }

        [Fact]
        public void ThreadObjectsAndActions()
        {
            // A unique name keeps this test's mutex apart from any other holder of a same-named
            // mutex.
            string name = "dradario-test-" + Guid.NewGuid().ToString("N");
            // With the mutex free, each behaviour runs the body and completes.
            foreach (var behaviour in new[] { CThreadObject.MutexBehaviour.None, CThreadObject.MutexBehaviour.Wait, CThreadObject.MutexBehaviour.TryFail })
            {
                var worker = new Worker(name, behaviour);
                worker.Start();
                worker.WaitUntilCompleted();
                Assert.True(worker.Ran && worker.Completed && worker.HasCompleted() && !worker.IsRunning());
            }
            // While this thread holds the named mutex, TryFail skips Execute, but ThreadCompleted
            // is still called.
            using (new GrabbedMutex(name))
            {
                var blocked = new Worker(name, CThreadObject.MutexBehaviour.TryFail);
                blocked.Start();
                blocked.WaitUntilCompleted();
                Assert.False(blocked.Ran);
                Assert.True(blocked.Completed);
            }
            using (var abandoned = new Mutex(false, name))
            {
                foreach (var behaviour in new[] { CThreadObject.MutexBehaviour.Wait, CThreadObject.MutexBehaviour.TryFail })
                {
                    // The holder thread takes the mutex and exits without releasing it, which
                    // leaves it abandoned. Each behaviour must still run its body and release the
                    // mutex afterwards, which WaitOne(0) succeeding on this thread confirms.
                    var holder = new Thread(() => abandoned.WaitOne());
                    holder.Start();
                    holder.Join();
                    var taker = new Worker(name, behaviour);
                    taker.Start();
                    taker.WaitUntilCompleted();
                    Assert.True(taker.Ran, behaviour + " skipped an abandoned mutex");
                    Assert.True(abandoned.WaitOne(0), behaviour + " left the mutex held");
                    abandoned.ReleaseMutex();
                }
            }
            // A GrabbedMutex is left undisposed on a finished thread, then the collector and
            // finalizers are forced to run. Nothing is asserted beyond the process carrying on.
            new Thread(() => new GrabbedMutex(name)).Start();
            Thread.Sleep(200);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            var failing = new Worker("failing", CThreadObject.MutexBehaviour.None, () => throw new InvalidOperationException("worker failed"));
            failing.Start();
            failing.WaitUntilCompleted();
            // An exception from the body sets HasErrored, but a ThreadInterruptedException does
            // not.
            Assert.True(failing.Errored);
            var interrupted = new Worker("interrupted", CThreadObject.MutexBehaviour.None, () => throw new ThreadInterruptedException());
            interrupted.Start();
            interrupted.WaitUntilCompleted();
            Assert.False(interrupted.Errored);

            var done = new ManualResetEventSlim();
            ActionThread.DoInParallel(() => done.Set());
            Assert.True(done.Wait(5000));
            int count = 0;
            new DoAction(() => count++);
            var dispose = new DisposeAction(() => count++);
            dispose.Dispose();
            dispose.Dispose();
            // The total of 2 counts the DoAction constructor and both Dispose calls together.
            Assert.Equal(2, count);
            var semaphore = new SemaphoreSlim(1);
            using (new GrabbedSemaphoreSlim(semaphore))
                Assert.Equal(0, semaphore.CurrentCount);
            Assert.Equal(1, semaphore.CurrentCount);
        }

        [Fact]
        public void TimedValues()
        {
            var expiring = new Expiring<string>("v", TimeSpan.FromMilliseconds(200));
            Assert.False(expiring.HasExpired);
            // Sleeping 300 ms against a 200 ms lifetime leaves some margin; Renew then gives the
            // value a fresh minute.
            Thread.Sleep(300);
            Assert.True(expiring.HasExpired);
            expiring.Renew(TimingConstants.Minutes.One.AsTimeSpan);
            Assert.False(expiring.HasExpired);

            var dictionary = new ExpiringDictionary<string, int>();
            dictionary.Add("short", 1, TimeSpan.FromMilliseconds(100));
            dictionary.Add("renewed", 2, TimeSpan.FromMilliseconds(100));
            dictionary.Add("long", 3, TimingConstants.Minutes.Ten.AsTimeSpan);
            dictionary.Item("renewed").Renew(TimingConstants.Seconds.One.AsTimeSpan);
            Thread.Sleep(200);
            // An expired entry still counts as contained until Item reads it. Item then returns
            // null and the entry is gone.
            Assert.True(dictionary.ContainsKey("short"));
            Assert.Null(dictionary.Item("short"));
            Assert.False(dictionary.ContainsKey("short"));
            // About 200 ms in, "renewed" still has most of its second left. About 1.2 s in, it is
            // removed, while the ten-minute entry stays.
            dictionary.RemoveExpired();
            Assert.Equal(2, dictionary.Item("renewed").Value);
            Thread.Sleep(1000);
            dictionary.RemoveExpired();
            Assert.False(dictionary.ContainsKey("renewed"));
            Assert.Equal(3, dictionary.Item("long").Value);

            var flag = new FlagEvery(TimeSpan.FromMilliseconds(200));
            Assert.False(flag.Flagged());
            Thread.Sleep(250);
            // The flag is true once after the interval and false on the next call, because the
            // interval starts over.
            Assert.True(flag.Flagged());
            Assert.False(flag.Flagged());
            Assert.Equal(250, TimingConstants.Seconds.Quarter.AsTimeSpan.TotalMilliseconds);
            Assert.Equal(120, TimingConstants.Minutes.Two.Seconds);
        }

        [Fact]
        public void MaintenanceRunsRecurringTasks()
        {
            var runs = new ConcurrentQueue<DateTime>();
            // The second action reuses the name and is dropped, so its throwing body never runs.
            // Asking for only two runs in 23.5 seconds lets the maintenance thread check its tasks
            // far less often than every second.
            new MaintenanceAction(TimeSpan.FromSeconds(1), "dradario-test-task", () => runs.Enqueue(DateTime.Now));
            new MaintenanceAction(TimeSpan.FromSeconds(1), "dradario-test-task", () => throw new Exception("a duplicate name is dropped"));
            Assert.True(MaintenanceThread.IsWorking());
            Thread.Sleep(23500);
            Assert.True(runs.Count >= 2, "runs: " + runs.Count);
        }

        [Fact]
        public void LockProofDictionaryAndThreadSafeList()
        {
            var source = new Dictionary<string, int> { { "a", 1 } };
            var dictionary = new LockProofDictionary<string, int>(source);
            source["b"] = 2;
            // The dictionary copies its source, so later changes to the source are not seen.
            Assert.False(dictionary.ContainsKey("b"));
            // Adding an existing key replaces its value instead of throwing.
            dictionary.Add("a", 10);
            dictionary["c"] = 3;
            dictionary.Add(new Dictionary<string, int> { { "d", 4 } });
            Assert.Equal(10, dictionary["a"]);
            Assert.True(dictionary.Remove("c"));
            Assert.False(dictionary.Remove("c"));
            Assert.Equal(new[] { "a", "d" }, dictionary.Keys().OrderBy(k => k));
            Assert.True(dictionary.TryGetValue("d", out int d) && d == 4);

            var list = new ThreadSafeList<int>();
            // Each thread is started and joined before the next starts, so the adds run one after
            // another. The last item, 249, is the fourth thread's final add.
            Enumerable.Range(0, 4).Select(t => new Thread(() => { for (int i = 0; i < 250; i++) list.Add(i); })).ToList().ForEach(t => { t.Start(); t.Join(); });
            Assert.Equal(1000, list.Count);
            Assert.Equal(249, list[999]);
        }

        [Fact]
        public void PriorityQueueOrdersByPriorityThenArrival()
        {
            // An Enqueue with no priority ranks below 3. Higher priorities come out first, and
            // equal priorities come out in arrival order. Dequeue on an empty queue throws.
            var queue = new CPriorityQueue<string>();
            Assert.True(queue.IsEmpty);
            queue.Enqueue("low1");
            queue.Enqueue("high1", 5);
            queue.Enqueue("low2");
            queue.Enqueue("mid", 3);
            queue.Enqueue("high2", 5);
            Assert.Equal("high1", queue.Dequeue());
            queue.Enqueue("top", 9);
            Assert.Equal(new[] { "top", "high2", "mid", "low1", "low2" }, Enumerable.Range(0, 5).Select(_ => queue.Dequeue()));
            Assert.True(queue.IsEmpty);
            Assert.ThrowsAny<Exception>(() => queue.Dequeue());
        }

        [Fact]
        public void ParallelWorkQueueRunsBoundsWaitsFlushesAndShutsDown()
        {
            // As the assertions show, at most two jobs run at once (most is 2), and a fourth Add
            // blocks while three jobs are pending.
            var work = new CParallelWorkQueue(2, 1);
            int done = 0, running = 0, most = 0;
            var gate = new ManualResetEventSlim();
            for (int i = 0; i < 3; i++)
                work.Add(() => { int now = Interlocked.Increment(ref running); lock (work) most = Math.Max(most, now); gate.Wait(); Interlocked.Decrement(ref running); Interlocked.Increment(ref done); });
            var blockedAdd = new Thread(() => work.Add(() => Interlocked.Increment(ref done)));
            blockedAdd.Start();
            // With the gate closed, the fourth Add is still blocked after 300 ms.
            Assert.False(blockedAdd.Join(300));
            Assert.True(work.Wait(100));
            Assert.True(work.IsBusy());
            // Opening the gate lets the jobs finish and the blocked Add go through. Flush then
            // returns with all four jobs done.
            gate.Set();
            Assert.True(blockedAdd.Join(5000));
            work.Flush();
            Assert.Equal(4, done);
            Assert.Equal(2, most);
            // A failing job does not stop the queue, and the next job still runs.
            work.Add(() => throw new Exception("a failing job is logged"));
            work.Add(() => Interlocked.Increment(ref done));
            work.Wait();
            Assert.Equal(5, done);
            work.Shutdown();
            Assert.False(work.IsBusy());

            var (first, second) = (new CParallelWorkQueue(1), new CParallelWorkQueue(1));
            // Two threads ask each queue about the other in opposite order. A 20-second join turns
            // a deadlock into a failure, and background threads keep a hung asker from holding the
            // process open.
            var askers = new[] { (first, second), (second, first) }.Select(pair => new Thread(() => { for (int i = 0; i < 100000; i++) pair.Item1.AreBusy(pair.Item2); }) { IsBackground = true }).ToList();
            askers.ForEach(asker => asker.Start());
            Assert.All(askers, asker => Assert.True(asker.Join(20000), "AreBusy deadlocked"));
            first.Shutdown();
            second.Shutdown();
        }
    

        [Fact]
        public void FlushOnABoundedQueueAlwaysReturns()
        {
            // Repeats 200 rounds of four short jobs. Flush runs on a background thread with a
            // 5-second join, so a hang is reported with its round number. Because done must equal
            // 4, Flush returns only after every job has finished.
            var work = new CParallelWorkQueue(2, 3);
            for (int round = 0; round < 200; round++)
            {
                int done = 0;
                for (int i = 0; i < 4; i++)
                    work.Add(() => { Thread.Sleep(1); Interlocked.Increment(ref done); });
                var flush = new Thread(work.Flush) { IsBackground = true };
                flush.Start();
                Assert.True(flush.Join(5000), "Flush hung in round " + round);
                Assert.Equal(4, done);
            }
            work.Shutdown();
        }
    }
}
