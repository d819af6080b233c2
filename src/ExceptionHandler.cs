/*
 * Routes exceptions to two process-wide static events, one for exceptions reported as caught and
 * one for those reported as ignored. The wrappers run a delegate and report any exception instead
 * of throwing it, and Catch and LockAndCatch return false on failure. Retry reruns a delegate a
 * set number of times before letting the last exception escape.
 */
using System;
using System.IO;
using System.Threading;

namespace Platform
{
    public static class ExceptionHandler
    {
        public static event ErrorEventHandler Exception;

        public static void Catch(object source, Exception exception)
        {
            // Copied to a local so that a handler removed by another thread after the null check
            // is not read again as null.
            ErrorEventHandler handler = Exception;
            if (handler != null)
            {
                handler(source, new ErrorEventArgs(exception));
            }
        }

        public static bool LockAndCatch(object source, Action action)
        {
            // Holds the monitor of source for the whole action, so calls that lock the same object
            // run one at a time.
            lock (source)
            {
                try
                {
                    action();
                    return true;
                }
                catch (Exception ex)
                {
                    Catch(source, ex);
                    return false;
                }
            }
        }

        public static bool Catch(object source, Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                Catch(source, ex);
                return false;
            }
        }

        public static event ErrorEventHandler Ignored;

        public static void Ignore(object source, Exception ex)
        {
            var handler = Ignored;
            if (handler != null)
            {
                handler(source, new ErrorEventArgs(ex));
            }
        }

        public static void Ignore(object source, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Ignore(source, ex);
            }
        }

        public static T Retry<T>(int count, int sleep, Func<T> func)
        {
            while (true)
            {
                try
                {
                    return func();
                }
                catch (Exception)
                {
                    // count is the total number of attempts: with 3, the first two failures sleep
                    // and retry, and the third rethrows the original exception with its stack
                    // trace.
                    if (--count == 0) { throw; }
                    if (sleep > 0) { Thread.Sleep(sleep); }
                }
            }
        }

        public static void Retry(int count, int sleep, Action action)
        {
            while (true)
            {
                try
                {
                    action();
                    break;
                }
                catch (Exception)
                {
                    if (--count == 0) { throw; }
                    if (sleep > 0) { Thread.Sleep(sleep); }
                }
            }
        }
    }
}
