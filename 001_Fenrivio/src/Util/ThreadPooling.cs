/*
 * Runs actions on the .NET thread pool, catching any exception they throw and passing it to
 * UnhandledThreadPoolException instead of letting it reach the pool.
 */
using System;
using System.Threading;

namespace Fenrivio.Util
{
    public class ThreadPooling
    {
        public static event Action<Exception> UnhandledThreadPoolException;

        public static void QueueUserWorkItem(Action a)
        {
            ThreadPool.QueueUserWorkItem((c) =>
                {
                    try
                    {
                        a();
                    }
                    catch (Exception ex)
                    {
                        // With no subscriber, the exception is dropped; subscribers run on the
                        // pool thread that failed.
                        if (UnhandledThreadPoolException != null)
                        {
                            UnhandledThreadPoolException(ex);
                        }
                    }
                });
        }
    }
}
