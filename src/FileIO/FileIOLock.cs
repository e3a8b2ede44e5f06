/*
 * Caps at two the number of callers that can hold a lock at once, across the whole process.
 * CreateLock blocks on a shared static semaphore until a slot is free. Disposing the returned lock
 * releases that slot, so callers wrap their work in a using block.
 */
using System;
using System.Threading;

namespace Alsaren.DataManager.FileIO
{
    internal class FileIOLock : IDisposable
    {
        private const int FileIoLockCount = 2;
        private Semaphore _semaphore;
        private static readonly Semaphore LockSemaphore = new Semaphore(FileIoLockCount, FileIoLockCount);

        private FileIOLock(Semaphore semaphore)
        {
            this._semaphore = semaphore;
            this._semaphore.WaitOne();
        }

        public void Dispose()
        {
            this._semaphore.Release();
            this._semaphore = null;
        }

        public static FileIOLock CreateLock()
        {
            return new FileIOLock(LockSemaphore);
        }
    }
}
