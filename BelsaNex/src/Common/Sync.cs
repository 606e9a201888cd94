using System;
using System.Threading;
using System.Threading.Tasks;

namespace CoffeeShare.Common
{
    /// <summary>
    /// A non-reentrant binary semaphore that may be released on another thread. Enter and Wait
    /// return false on timeout, cancel or after Dispose; an extra Exit is ignored.
    /// </summary>
    public class SimpleMonitor : IDisposable
    {
        private readonly SemaphoreSlim mSemaphore = new SemaphoreSlim(1, 1);

        public bool Enter(int timeout, CancellationToken token)
        {
            try
            {
                return mSemaphore.Wait(timeout, token);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool Wait(CancellationToken token)
        {
            return Enter(Timeout.Infinite, token);
        }

        public void Exit()
        {
            try
            {
                mSemaphore.Release();
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            mSemaphore.Dispose();
        }
    }

    /// <summary>A non-blocking section: Enter fails while another holder has not exited.</summary>
    public class CriticalSection
    {
        private int mHeld;

        public bool Enter()
        {
            return Interlocked.CompareExchange(ref mHeld, 1, 0) == 0;
        }

        public void Exit()
        {
            Interlocked.Exchange(ref mHeld, 0);
        }
    }

    public interface IAsyncOperation<T>
    {
        T Wait();

        void Cancel();
    }

    /// <summary>A running task with the token source that cancels it; Wait gives default(T) on failure.</summary>
    public class AsyncOperation<T> : IAsyncOperation<T>
    {
        private readonly Task<T> mTask;
        private readonly CancellationTokenSource mCts;

        public AsyncOperation(Task<T> task, CancellationTokenSource cts)
        {
            mTask = task;
            mCts = cts;
        }

        public T Wait()
        {
            try
            {
                return mTask.Result;
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        public void Cancel()
        {
            mCts.Cancel();
        }
    }
}
