/*
 * Holds items in order and hands them out from the front in batches of at most DequeueCount.
 */
using System.Collections.Generic;
using System.Linq;

namespace daldenia.Core
{

    public class StreamQueue<TItem>
    {
        public int DequeueCount { get; private set; }
        private List<TItem> Queue = new List<TItem>();

        /// <summary>
        /// items is enumerated, so it must not be null.
        /// </summary>
        public StreamQueue(TItem[] items, int dequeueCount = 200)
        {
            DequeueCount = dequeueCount;
            Enqueue(items);
        }

        public void Enqueue(TItem item)
        {
            Queue.Add(item);
        }

        public void Enqueue(TItem[] items)
        {
            foreach (TItem item in items)
            {
                Enqueue(item);
            }
        }

        public TItem[] Dequeue()
        {
            // Example: 450 items with a DequeueCount of 200 come out as 200, 200, then 50. An
            // empty queue yields an empty array.
            int count = Queue.Count < DequeueCount ? Queue.Count : DequeueCount;
            TItem[] results = Queue.GetRange(0, count).ToArray();
            Queue.RemoveRange(0, count);
            return results;
        }

        public bool HasItems => Queue.Count > 0;
        public bool IsEmpty => Queue.Count == 0;
    }
}
