/*
 * Exercises two queue types through their public calls: a timeout queue that reports each expired
 * item and its token to a callback, and a ring buffer whose capacity, ordering and timeout
 * behaviour the assertions pin down.
 */
using Asynchrony.Net.Sockets;
using System;
using System.Collections.Concurrent;
using Xunit;

public class TimeoutQueueTests
{
	[Fact]
	public void NodesExpireWithTheirTokenUnlessRemovedInTime()
	{
		// Expirations arrive through the callback, so a blocking collection lets the test wait for
		// them with a timeout.
		var expired = new BlockingCollection<Tuple<string, object>>();
		using (var queue = new TimeoutQueue<string>(200, "Test", (item, token) => expired.Add(Tuple.Create(item, token))))
		{
			var kept = TimeoutNode.Create("kept");
			var removed = TimeoutNode.Create("removed");
			Assert.True(queue.EnqueueAsync(kept, "token"));
			Assert.True(queue.EnqueueAsync(removed, "other"));
			Assert.True(queue.RemoveAsync(removed));

			var start = DateTime.UtcNow;
			Assert.True(expired.TryTake(out var first, 5000));
			// The 150 ms lower bound sits below the 200 ms timeout to allow for timing jitter,
			// while still showing the node did not expire at once.
			Assert.True((DateTime.UtcNow - start).TotalMilliseconds >= 150);
			Assert.Equal(Tuple.Create("kept", (object)"token"), first);
			Assert.True(kept.Value.IsTimedOut);
			Assert.False(removed.Value.IsTimedOut);
			// A further half-second with nothing arriving shows the removed node never expires.
			Assert.False(expired.TryTake(out _, 500));
		}
	}

	[Fact]
	public void PurgeExpiresAllAtOnce()
	{
		var expired = new BlockingCollection<string>();
		// With a 60-second timeout, only the purge can produce these expirations within the
		// 5-second waits.
		using (var queue = new TimeoutQueue<string>(60000, "Test", (item, token) => expired.Add(item)))
		{
			queue.EnqueueAsync(TimeoutNode.Create("a"));
			queue.EnqueueAsync(TimeoutNode.Create("b"));
			queue.PurgeAsync();
			Assert.True(expired.TryTake(out var first, 5000));
			Assert.True(expired.TryTake(out var second, 5000));
			Assert.Equal(new[] { "a", "b" }, new[] { first, second });
		}
	}
}

public class RingBufferTests
{
	[Fact]
	public void CapacityRoundsUpToAPowerOfTwoAndAFullBufferRefuses()
	{
		// Asking for 5 slots yields 8, the next power of two, so eight enqueues succeed and the
		// ninth is refused both at once and after a 50 ms wait.
		var ring = new RingBuffer<int>(5);
		for (int i = 0; i < 8; i++)
			Assert.True(ring.TryEnqueue(i));
		Assert.False(ring.TryEnqueue(8));
		Assert.False(ring.Enqueue(8, 50));
		Assert.Equal(8, ring.Count);
	}

	[Fact]
	public void ItemsLeaveInArrivalOrder()
	{
		var ring = new RingBuffer<int>(4);
		// Nine items pass through a 4-slot buffer in rounds of three, so the positions wrap past
		// the end and arrival order must survive the wrap.
		for (int round = 0; round < 3; round++)
		{
			for (int i = 0; i < 3; i++)
				ring.Enqueue(round * 10 + i);
			for (int i = 0; i < 3; i++)
				Assert.Equal(round * 10 + i, ring.Dequeue(0));
		}
	}

	[Fact]
	public void DequeueTimesOutOnAnEmptyBuffer()
	{
		var ring = new RingBuffer<string>(2);
		Assert.Throws<TimeoutException>(() => ring.Dequeue(50));
		// DequeueOrDefalut returns the supplied fallback instead of throwing when the buffer is
		// empty.
		Assert.Equal("none", ring.DequeueOrDefalut("none"));
	}
}
