// Stand-in for Microsoft's Concurrency and Coordination Runtime (Microsoft.Ccr.Core), written from
// the driver's calls: tasks run in order on the calling thread, and each task that an iterator
// yields runs to completion before the iterator goes on.
namespace Microsoft.Ccr.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A unit of work.
    /// </summary>
    public interface ITask
    {
        void Run();
    }

    /// <summary>
    /// Runs an iterator, running each task it yields before going on.
    /// </summary>
    public class IterativeTask : ITask
    {
        private readonly Func<IEnumerator<ITask>> m_handler;

        public IterativeTask(Func<IEnumerator<ITask>> handler)
        {
            m_handler = handler;
        }

        public void Run()
        {
            IEnumerator<ITask> iterator = m_handler();
            while (iterator.MoveNext())
            {
                iterator.Current?.Run();
            }
        }
    }

    /// <summary>
    /// Queue that runs its tasks in order on the calling thread.
    /// </summary>
    public class DispatcherQueue
    {
        public void Enqueue(ITask task)
        {
            task.Run();
        }
    }

    public static class Arbiter
    {
        public static void Activate(DispatcherQueue dispatcherQueue, ITask task)
        {
            dispatcherQueue.Enqueue(task);
        }
    }

    /// <summary>
    /// The message of a port that carries no value.
    /// </summary>
    public sealed class EmptyValue
    {
    }

    /// <summary>
    /// Holds the items posted to it.
    /// </summary>
    public class Port<T>
    {
        private readonly List<T> m_items = new List<T>();

        public void Post(T item)
        {
            m_items.Add(item);
        }

        /// <summary>
        /// Task that hands the first count items to the handler once they are posted.
        /// </summary>
        public ITask Join(int count, Action<T[]> handler)
        {
            return new IterativeTask(() => JoinIterator(count, handler));
        }

        private IEnumerator<ITask> JoinIterator(int count, Action<T[]> handler)
        {
            // Tasks run one after another, so items not posted by now never will be.
            if (m_items.Count < count)
            {
                throw new InvalidOperationException("The join waits for " + count + " items and only " + m_items.Count + " were posted.");
            }
            handler(m_items.Take(count).ToArray());
            yield break;
        }
    }
}
