/*
 * Task-sequence versions of Any and ToList that forward to System.Linq.Enumerable; ToList
 * materializes a list but returns it as IEnumerable<Task>.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MyMediaEchoService
{
    public static class SingleThreadSchedulerExtensions
    {
        public static Boolean Any(this IEnumerable<Task> tasks)
        {
            return System.Linq.Enumerable.Any(tasks);
        }

        public static IEnumerable<Task> ToList(this IEnumerable<Task> tasks)
        {
            return System.Linq.Enumerable.ToList(tasks);
        }
    }
}
