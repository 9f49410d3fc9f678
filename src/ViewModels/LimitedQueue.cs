using System.Collections.Concurrent;

namespace RalneRia
{
    /// <summary>
    /// A ConcurrentQueue that drops its oldest items to keep Count at Limit. Enqueue hides the base
    /// method, so calls made through a ConcurrentQueue&lt;T&gt; reference skip the limit.
    /// </summary>
    public class LimitedQueue<T> : ConcurrentQueue<T>
    {
        private int limit = -1;

        public int Limit
        {
            get
            {
                return limit;
            }
            set
            {
                limit = value;
            }
        }

        public LimitedQueue(int limit)
        {
            Limit = limit;
        }

        public new void Enqueue(T item)
        {
            while (base.Count >= Limit) // Note in most cases you actually only need to check for equal to, but if you set the limit yourself, you can't be sure that you will add one item at a time.
            {
                T result;
                base.TryDequeue(out result);
            }
            base.Enqueue(item);
        }
    }
}
