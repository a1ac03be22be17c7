/*
 * Checks that a consumer blocked in deQ wakes once items are queued, and that items come out in
 * the order they went in.
 */
using System.Threading;
using MessageComm;
using Xunit;

namespace SocketMessenger.Tests
{
    public class BlockingQueueTests
    {
        [Fact]
        public void DeQWaitsForEnQAndKeepsOrder()
        {
            BlockingQueue q = new BlockingQueue();
            string first = null;
            Thread consumer = new Thread(() => first = q.deQ());
            consumer.Start();
            // Nothing is queued yet, so the consumer must still be blocked after 300 ms.
            Assert.False(consumer.Join(300));

            q.enQ("one");
            q.enQ("two");
            q.enQ("three");
            Assert.True(consumer.Join(5000));
            Assert.Equal("one", first);
            Assert.Equal("two", q.deQ());
            Assert.Equal("three", q.deQ());
        }
    }
}
