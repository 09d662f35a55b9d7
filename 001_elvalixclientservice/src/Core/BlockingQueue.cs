/*
 * Producer/consumer queue shared between threads. Enqueue adds an item under a lock and then
 * releases one semaphore permit. Dequeue blocks until a permit is free and then takes the oldest
 * item.
 */
using System.Collections.Generic;
using System.Threading;

namespace daldenia.Core
{
    public class BlockingQueue<T>
    {
        private Semaphore Semaphore = new Semaphore(0, int.MaxValue);
        private Queue<T> Queue = new Queue<T>();

        public void Enqueue(T data)
        {
            lock (Queue)
            {
                Queue.Enqueue(data);
            }
            Semaphore.Release();
        }

        public object Dequeue()
        {
            Semaphore.WaitOne();
            lock (Queue)
            {
                // Clear removes items without taking back their permits. A consumer woken by such
                // a permit finds the queue empty and gets null.
                if (Queue.Count == 0)
                {
                    return null;
                }
                return Queue.Dequeue();
            }
        }

        public void Clear()
        {
            lock (Queue)
            {
                if (Queue.Count > 0)
                {
                    Queue.Clear();
                }
            }
        }
    }
}
