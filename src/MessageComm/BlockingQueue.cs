/*
 * A thread-safe string FIFO whose deQ blocks until an item arrives. enQ adds under a lock on the
 * inner queue and sets a manual-reset event. deQ resets that event when the queue is empty, waits
 * outside the lock, then relocks to dequeue.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;

namespace MessageComm
{
    public class BlockingQueue
    {
        private Queue blockingQ;
        private ManualResetEvent ev;

        public BlockingQueue()
        {
            blockingQ = new Queue();
            ev = new ManualResetEvent(false);
        }

        public void enQ(String msg)
        {
            lock(blockingQ)
            {
                blockingQ.Enqueue(msg);
                ev.Set();
            }
        }

        public String deQ()
        {
            bool needToWait;
            String result = "";
            do
            {
                lock (blockingQ)
                {
                    // The reset runs under the same lock as enQ's Set, so an enqueue cannot slip
                    // in between this empty check and the reset and have its signal erased.
                    if (blockingQ.Count == 0)
                    {
                        ev.Reset();
                        needToWait = true;
                    }
                    else
                        needToWait = false;
                }
                if(needToWait)
                    ev.WaitOne();
                lock (blockingQ)
                {
                    // Count is checked again because another consumer may have emptied the queue
                    // since the wait; in that case result stays empty and the loop waits again.
                    if (blockingQ.Count != 0)
                        result = (string)blockingQ.Dequeue();
                }
            } while (result == "");

            return result;
        }

        private int size()
        {
            return blockingQ.Count;
        }

        private void clear()
        {
            blockingQ.Clear();
        }
    }
}
