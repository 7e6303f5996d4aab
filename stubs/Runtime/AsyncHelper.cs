// Stand-in for the Em2s platform's AsyncHelper: runs asynchronous code to completion from synchronous callers.
using System;
using System.Threading.Tasks;

namespace FendaVia.Em2s
{
    public static class AsyncHelper
    {
        public static void RunSynchronously(Func<Task> action)
        {
            Task.Run(action).GetAwaiter().GetResult();
        }

        public static T RunSynchronously<T>(Func<Task<T>> action)
        {
            return Task.Run(action).GetAwaiter().GetResult();
        }
    }
}
