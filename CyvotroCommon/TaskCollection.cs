using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyvotro.Common
{
    /// <summary>
    /// Tasks gathered to be awaited together.
    /// </summary>
    public class TaskCollection<T>
    {
        private readonly List<Task<T>> _tasks = new List<Task<T>>();

        public void Add(Task<T> task)
        {
            _tasks.Add(task);
        }

        /// <summary>Completes when every task has, with their results in the order added.</summary>
        public Task<T[]> WhenAll()
        {
            return Task.WhenAll(_tasks);
        }
    }
}
