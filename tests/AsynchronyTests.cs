/*
 * Tests the AsyncWorker lifecycle, the actor classes, AsyncCollection, AsyncManager and
 * ShadowList. Parallel runs are turned off for the whole assembly. Completion turns
 * ShutdownCompleted into a waitable event. DrainsThenMisses and
 * RunsAtTheReturnedIntervalAndAtOnceOnRequest run the same scenario against the dedicated-thread
 * variant and the thread-pool variant, so each pair is held to one expected behaviour.
 */
using Asynchrony;
using Asynchrony.Threading;
using Asynchrony.Threading.Actors;
using Asynchrony.Workers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each assertion follows its call at once, with no wait, so these tests require shutdown
/// completion and destruction to happen synchronously inside ShutdownAsync or
/// InformShutdownCompletion.
/// </summary>
public class AsyncWorkerTests
{
	// Completes its shutdown at once, or, when deferred, only once Finish is called.
	class Worker : AsyncWorker.Simple
	{
		readonly bool deferred;
		public int Started, Destroyed;
		public Worker(bool deferred = false) { this.deferred = deferred; }
		/// <summary>
		/// Makes the protected registration callable from a test. The inner worker is registered
		/// before the outer one starts, and the outer start is then expected to start it too.
		/// </summary>
		public void Register(AsyncWorker inner) => RegisterInnerWorker(inner);
		/// <summary>
		/// Lets a test report the end of a deferred shutdown, or end a worker on its own without
		/// ShutdownAsync.
		/// </summary>
		public void Finish() => InformShutdownCompletion();
		protected override void StartAsyncOperation() => Started++;
		/// <summary>
		/// The result tells the base class whether completion is still pending. False lets the
		/// shutdown complete inside ShutdownAsync; true leaves it pending until Finish.
		/// </summary>
		protected override bool InitiateShutdown() => deferred;
		protected override void CompleteShutdown() { }
		protected override void DestroyImmediately() => Destroyed++;
	}

	/// <summary>
	/// PrepareForOperation returns false, so StartAsyncOperation must not be reached. If it were,
	/// the test would see InvalidOperationException instead of ApplicationException.
	/// RollbackPreparation has nothing to undo.
	/// </summary>
	class RefusingWorker : AsyncWorker
	{
		public bool Destroyed;
		protected override bool PrepareForOperation() => false;
		protected override void RollbackPreparation() { }
		protected override void StartAsyncOperation() => throw new InvalidOperationException();
		protected override bool InitiateShutdown() => false;
		protected override void CompleteShutdown() { }
		protected override void DestroyImmediately() => Destroyed = true;
	}

	[Fact]
	public void ShutdownRaisesCompletionOnceAndDestroys()
	{
		var worker = new Worker();
		int completed = 0;
		worker.ShutdownCompleted += _ => completed++;
		// True means preparation succeeded and StartAsyncOperation ran, which Started confirms.
		Assert.True(worker.PrepareAndStartOrDestroy());
		Assert.Equal(1, worker.Started);

		// This worker completes inside the first ShutdownAsync. The second call and the later
		// Finish must both add nothing, so ShutdownCompleted fires once and DestroyImmediately
		// runs once.
		worker.ShutdownAsync();
		worker.ShutdownAsync();
		worker.Finish();

		Assert.Equal(1, completed);
		Assert.True(worker.IsDestroyed);
		Assert.Equal(1, worker.Destroyed);
	}

	// The outer worker is shut down, or finishes on its own without ShutdownAsync.
	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void InnerWorkersShutDownWithTheOuterAndHoldItsCompletion(bool finishesOnItsOwn)
	{
		var outer = new Worker();
		var inner = new Worker(deferred: true);
		outer.Register(inner);
		bool completed = false;
		outer.ShutdownCompleted += _ => completed = true;
		Assert.True(outer.PrepareAndStartOrDestroy());
		Assert.Equal(1, inner.Started);

		// Either way the inner worker must be asked to shut down, and the outer completion must
		// stay pending while the inner is unfinished.
		if (finishesOnItsOwn)
			outer.Finish();
		else
			outer.ShutdownAsync();
		Assert.True(inner.IsShutdownInitiated);
		Assert.False(completed);

		// Finishing the inner worker releases the outer one: the outer completion fires and both
		// end destroyed.
		inner.Finish();
		Assert.True(completed);
		Assert.True(inner.IsDestroyed);
		Assert.True(outer.IsDestroyed);
	}

	[Fact]
	public void RefusedPreparationThrowsAndDestroys()
	{
		var worker = new RefusingWorker();
		// The refusal surfaces as ApplicationException, and the worker is already destroyed when
		// the exception reaches the caller.
		Assert.Throws<ApplicationException>(() => worker.PrepareAndStartOrError());
		Assert.True(worker.Destroyed);
	}
}

public class ActorTests
{
	/// <summary>
	/// Upper bound for every wait on background work; running out of it means the expected call
	/// never came.
	/// </summary>
	static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

	/// <summary>
	/// The handler is attached before the worker starts, so even a very fast shutdown cannot
	/// complete unseen. The event is set from whichever thread raises ShutdownCompleted.
	/// </summary>
	static ManualResetEventSlim Completion(AsyncWorker worker)
	{
		var done = new ManualResetEventSlim();
		worker.ShutdownCompleted += _ => done.Set();
		return done;
	}

	// Shared by both consumers: five tasks are drained after shutdown begins, a later one is missed.
	static void DrainsThenMisses(AsyncWorker consumer, Func<int, bool> processAsync, List<int> processed, List<int> missed)
	{
		var done = Completion(consumer);
		consumer.PrepareAndStartOrError();
		// Each task sleeps in ProcessTask, so tasks are still queued when shutdown begins.
		for (int i = 0; i < 5; i++)
			Assert.True(processAsync(i));

		// After ShutdownAsync, ProcessAsync returns false and passes task 99 to ProcessMissedTask,
		// yet the queued tasks 0 to 4 are still processed in order.
		consumer.ShutdownAsync();
		Assert.False(processAsync(99));
		Assert.True(done.Wait(Wait));

		Assert.Equal(new[] { 0, 1, 2, 3, 4 }, processed);
		Assert.Equal(new[] { 99 }, missed);
	}

	// The first call asks for the next one 100 ms later, the others an hour later.
	static TimeSpan Called(BlockingCollection<DateTime> calls, ref int count)
	{
		calls.Add(DateTime.UtcNow);
		// The counter is passed by ref so that it lives in the calling worker instance.
		return count++ == 0 ? TimeSpan.FromMilliseconds(100) : TimeSpan.FromHours(1);
	}

	// Shared by both maintainers.
	static void RunsAtTheReturnedIntervalAndAtOnceOnRequest(AsyncWorker maintainer, BlockingCollection<DateTime> calls, Action request)
	{
		var done = Completion(maintainer);
		maintainer.PrepareAndStartOrError();

		DateTime first, second, third;
		// The first Maintain runs on start and asks for 100 ms, so the second must come 50 to 1000
		// ms later. The third is scheduled an hour away and must not come within 500 ms.
		Assert.True(calls.TryTake(out first, Wait));
		Assert.True(calls.TryTake(out second, Wait));
		Assert.InRange((second - first).TotalMilliseconds, 50, 1000);
		Assert.False(calls.TryTake(out third, 500));

		var requested = DateTime.UtcNow;
		// The request must bring the third call within 500 ms, overriding the one-hour interval.
		request();
		Assert.True(calls.TryTake(out third, Wait));
		Assert.InRange((third - requested).TotalMilliseconds, 0, 500);

		maintainer.ShutdownAsync();
		Assert.True(done.Wait(Wait));
	}

	/// <summary>
	/// True only on a background thread the worker made itself, not on a pool thread.
	/// </summary>
	static bool OnOwnBackgroundThread => Thread.CurrentThread.IsBackground && !Thread.CurrentThread.IsThreadPoolThread;

	class SlowConsumer : Consumer<int>
	{
		public readonly List<int> Processed = new List<int>();
		public readonly List<int> Missed = new List<int>();
		public bool OnBackgroundThread;
		protected override void ProcessTask(int task)
		{
			OnBackgroundThread = OnOwnBackgroundThread;
			Thread.Sleep(20);
			Processed.Add(task);
		}
		protected override void ProcessMissedTask(int task) => Missed.Add(task);
	}

	[Fact]
	public void ConsumerDrainsItsQueueThenHandsLateTasksToProcessMissedTask()
	{
		var consumer = new SlowConsumer();
		DrainsThenMisses(consumer, consumer.ProcessAsync, consumer.Processed, consumer.Missed);
		// ProcessTask must have run on a dedicated background thread.
		Assert.True(consumer.OnBackgroundThread);
	}

	class QueueProducer : Producer<string>
	{
		/// <summary>
		/// Three packets, then null; the null ends dispatching.
		/// </summary>
		readonly Queue<string> packets = new Queue<string>(new[] { "a", "b", "c" });
		public readonly List<string> Dispatched = new List<string>();
		public bool OnBackgroundThread;
		protected override string RetrievePacket() => packets.Count > 0 ? packets.Dequeue() : null;
		protected override void DispatchPacket(string packet)
		{
			OnBackgroundThread = OnOwnBackgroundThread;
			Dispatched.Add(packet);
		}
		protected override void RequestShutdown() { }
		protected override void DestroyImmediately() { }
	}

	[Fact]
	public void ProducerDispatchesUntilRetrievePacketReturnsNull()
	{
		var producer = new QueueProducer();
		var done = Completion(producer);
		producer.PrepareAndStartOrError();

		// No ShutdownAsync is called: completion must follow from RetrievePacket returning null.
		Assert.True(done.Wait(Wait));
		Assert.Equal(new[] { "a", "b", "c" }, producer.Dispatched);
		Assert.True(producer.OnBackgroundThread);
	}

	class CountingMaintainer : Maintainer
	{
		int count;
		public readonly BlockingCollection<DateTime> Calls = new BlockingCollection<DateTime>();
		public bool OnBackgroundThread;
		protected override TimeSpan? Maintain()
		{
			OnBackgroundThread = OnOwnBackgroundThread;
			return Called(Calls, ref count);
		}
	}

	[Fact]
	public void MaintainerRunsAtTheReturnedIntervalAndAtOnceOnRequest()
	{
		var maintainer = new CountingMaintainer();
		RunsAtTheReturnedIntervalAndAtOnceOnRequest(maintainer, maintainer.Calls, maintainer.RequestMaintaining);
		Assert.True(maintainer.OnBackgroundThread);
	}

	class NegativeMaintainer : Maintainer
	{
		int count;
		public readonly BlockingCollection<DateTime> Calls = new BlockingCollection<DateTime>();
		protected override TimeSpan? Maintain()
		{
			Calls.Add(DateTime.UtcNow);
			// The first call returns -5 s. This must be taken as "run again at once" and must not
			// end the maintainer.
			return count++ == 0 ? TimeSpan.FromSeconds(-5) : TimeSpan.FromHours(1);
		}
	}

	[Fact]
	public void MaintainerTakesANegativeIntervalAsAtOnce()
	{
		var maintainer = new NegativeMaintainer();
		var done = Completion(maintainer);
		maintainer.PrepareAndStartOrError();

		DateTime first, second;
		Assert.True(maintainer.Calls.TryTake(out first, Wait));
		Assert.True(maintainer.Calls.TryTake(out second, Wait));
		Assert.InRange((second - first).TotalMilliseconds, 0, 500);
		// A negative interval must not initiate a shutdown.
		Assert.False(maintainer.IsShutdownInitiated);

		maintainer.ShutdownAsync();
		Assert.True(done.Wait(Wait));
	}

	class PoolConsumer : ThreadPoolConsumer<int>
	{
		public readonly List<int> Processed = new List<int>();
		public readonly List<int> Missed = new List<int>();
		public bool OnPoolThread;
		protected override void ProcessTask(int task)
		{
			OnPoolThread = Thread.CurrentThread.IsThreadPoolThread;
			Thread.Sleep(20);
			// ProcessTask may run on different pool threads, so additions to the shared list are
			// locked.
			lock (Processed)
				Processed.Add(task);
		}
		protected override void ProcessMissedTask(int task) => Missed.Add(task);
	}

	[Fact]
	public void ThreadPoolConsumerDrainsOnPoolThreads()
	{
		var consumer = new PoolConsumer();
		DrainsThenMisses(consumer, consumer.ProcessAsync, consumer.Processed, consumer.Missed);
		Assert.True(consumer.OnPoolThread);
	}

	class ThrowingPoolConsumer : ThreadPoolConsumer<int>
	{
		public readonly List<int> Missed = new List<int>();
		protected override void ProcessTask(int task) => throw new FormatException();
		protected override void ProcessMissedTask(int task) => Missed.Add(task);
	}

	[Fact]
	public void ThreadPoolConsumerFinishesWhenItsExceptionHandlerStopsIt()
	{
		var consumer = new ThrowingPoolConsumer();
		var done = Completion(consumer);
		consumer.PrepareAndStartOrError();

		// The exception thrown in ProcessTask must end the consumer without ShutdownAsync. After
		// that, ProcessAsync refuses task 2 and passes it to ProcessMissedTask.
		Assert.True(consumer.ProcessAsync(1));
		Assert.True(done.Wait(Wait));
		Assert.False(consumer.ProcessAsync(2));
		Assert.Equal(new[] { 2 }, consumer.Missed);
	}

	class PoolMaintainer : ThreadPoolMaintainer
	{
		int count;
		public readonly BlockingCollection<DateTime> Calls = new BlockingCollection<DateTime>();
		public bool OnPoolThread;
		protected override TimeSpan Maintain()
		{
			OnPoolThread = Thread.CurrentThread.IsThreadPoolThread;
			return Called(Calls, ref count);
		}
	}

	[Fact]
	public void ThreadPoolMaintainerRunsAtTheReturnedIntervalAndAtOnceOnRequest()
	{
		var maintainer = new PoolMaintainer();
		RunsAtTheReturnedIntervalAndAtOnceOnRequest(maintainer, maintainer.Calls, maintainer.RequestMaintaining);
		Assert.True(maintainer.OnPoolThread);
	}

	class SlowPoolMaintainer : ThreadPoolMaintainer
	{
		int running;
		public int MostRunning;
		public readonly BlockingCollection<int> Calls = new BlockingCollection<int>();
		protected override TimeSpan Maintain()
		{
			// MostRunning keeps the highest number of Maintain calls running at once. A final
			// value of 1 proves that a request made during the 300 ms sleep does not start a
			// second, overlapping call.
			MostRunning = Math.Max(MostRunning, Interlocked.Increment(ref running));
			Calls.Add(0);
			Thread.Sleep(300);
			Interlocked.Decrement(ref running);
			return TimeSpan.FromHours(1);
		}
	}

	[Fact]
	public void ThreadPoolMaintainerRunsARequestMadeDuringMaintainAfterIt()
	{
		var maintainer = new SlowPoolMaintainer();
		var done = Completion(maintainer);
		maintainer.PrepareAndStartOrError();

		Assert.True(maintainer.Calls.TryTake(out _, Wait));
		// Made while the first Maintain is still sleeping; the second call must still come, after
		// the first has ended.
		maintainer.RequestMaintaining();
		Assert.True(maintainer.Calls.TryTake(out _, Wait));
		Assert.Equal(1, maintainer.MostRunning);

		maintainer.ShutdownAsync();
		Assert.True(done.Wait(Wait));
	}
}

public class AsyncCollectionTests
{
	class Item : AsyncWorker.Simple
	{
		public bool Started;
		public readonly ManualResetEventSlim ShutdownRequested = new ManualResetEventSlim();
		public void Finish() => InformShutdownCompletion();
		protected override void StartAsyncOperation() => Started = true;
		/// <summary>
		/// Returns true, so each item's shutdown stays pending until Finish, which lets the test
		/// order the completions.
		/// </summary>
		protected override bool InitiateShutdown() { ShutdownRequested.Set(); return true; }
		protected override void CompleteShutdown() { }
		protected override void DestroyImmediately() { }
	}

	class Collection : AsyncCollection<Item>
	{
		public bool Add(Item item) => PrepareAndAddItem(item);
		public bool Remove(Item item) => RemoveAndShutdownItem(item);
	}

	class Manager : AsyncManager
	{
		protected override void DestroyImmediately() { }
	}

	[Fact]
	public void ItemsStartOnAddAndTheCollectionCompletesAfterAllItems()
	{
		var collection = new Collection();
		bool completed = false;
		collection.ShutdownCompleted += _ => completed = true;
		collection.PrepareAndStartOrError();

		var removed = new Item();
		var kept = new Item();
		Assert.True(collection.Add(removed));
		Assert.True(collection.Add(kept));
		Assert.True(removed.Started && kept.Started);

		// Removal starts the item's shutdown at once and drops it from GetCollection. The
		// collection's completion still waits for it, as the end of this test shows.
		Assert.True(collection.Remove(removed));
		Assert.True(removed.ShutdownRequested.IsSet);
		Assert.Equal(new[] { kept }, collection.GetCollection());

		// Shutting the collection down starts the shutdown of the items it still holds and makes
		// it refuse new ones.
		collection.ShutdownAsync();
		Assert.True(kept.ShutdownRequested.IsSet);
		Assert.False(collection.Add(new Item()));
		// Completion needs every item finished, the removed one included. With only kept finished
		// it is still pending.
		kept.Finish();
		Assert.False(completed);
		removed.Finish();
		Assert.True(completed);
	}

	[Fact]
	public void ManagerCompletesAtOnce()
	{
		// An AsyncManager with nothing to wait on completes and is destroyed within ShutdownAsync.
		var manager = new Manager();
		bool completed = false;
		manager.ShutdownCompleted += _ => completed = true;
		manager.PrepareAndStartOrError();
		manager.ShutdownAsync();
		Assert.True(completed);
		Assert.True(manager.IsDestroyed);
	}
}

public class ShadowListTests
{
	[Fact]
	public void SnapshotsCompleteAddingAndPurse()
	{
		var list = new ShadowList<string>();
		Assert.True(list.Add("a"));
		// GetShadowList returns a snapshot, so the Add that follows leaves it with one item.
		var snapshot = list.GetShadowList();
		list.Add("b");
		Assert.Equal(new[] { "a" }, snapshot);
		Assert.Equal(new[] { "a", "b" }, list.GetShadowList());

		// After CompleteAdding, Add returns false but Remove still works.
		list.CompleteAdding();
		Assert.False(list.Add("c"));
		Assert.True(list.Remove("a"));

		// PurseList returns the remaining items and leaves the list empty.
		Assert.Equal(new[] { "b" }, list.PurseList());
		Assert.Empty(list.GetShadowList());
	}
}
