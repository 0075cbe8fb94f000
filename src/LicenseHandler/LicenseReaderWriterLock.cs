/*
 * Runs delegates under a read or write lock of a ReaderWriterLockSlim and records which managed
 * threads hold it, so that lock holders can be reported while tracking down deadlocks. Each DoIn
 * method first checks whether the calling thread already holds a sufficient lock and then just
 * runs the delegate; otherwise it takes the tracked lock, runs the delegate and releases the lock
 * in a finally block. DoInWriteLock skips the delegate, with a warning, when the thread holds a
 * plain read lock. Every instance gets a unique name and is kept in a static registry until
 * Unregister is called, and ReportAllLockHolders lists that registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Agilent.SA.LicenseHandler
{
    /// <summary>
    /// The base constructor used here gives the default NoRecursion policy, so a thread entering a
    /// lock it already holds would throw; the held-lock checks in every DoIn method keep nested
    /// calls from doing that.
    /// </summary>
    internal class LicenseReaderWriterLock : ReaderWriterLockSlim
    {
        /// <summary>
        /// Shared by all instances and advanced with Interlocked.Increment, so concurrent
        /// constructors get distinct ids; the first lock gets 1.
        /// </summary>
        private static long _nextId = 0;
        /// <summary>
        /// Registry of live instances keyed by Name, locked on itself for every access; instances
        /// stay referenced here until Unregister removes them.
        /// </summary>
        private static SortedDictionary<String, LicenseReaderWriterLock> _instanceList = new SortedDictionary<String, LicenseReaderWriterLock>();

        // Related to diagnostics of lock owner usage
        private int _writeLockHolder = -1;
        /// <summary>
        /// Managed thread ids of current tracked readers. The set is read and written only under
        /// _readerTrackingState.
        /// </summary>
        private SortedSet<int> _readLockHolders = new SortedSet<int>();
        /// <summary>
        /// Private monitor object guarding _readLockHolders, separate from the reader-writer lock
        /// itself, so reporting never has to wait for readers or writers.
        /// </summary>
        private object _readerTrackingState = new object();

        /// <summary>
        /// Identifies this lock instance. Diagnostic aid because the code uses by-reference
        /// semantics a lot. Helps to find deadlocks caused by shared references to a given RW lock instance.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Builds the unique name before registering, so the dictionary key cannot collide; for
        /// example, a third lock created with "Cache" is named "#3 - Cache".
        /// </summary>
        public LicenseReaderWriterLock(string name)
        {
            long id = Interlocked.Increment(ref _nextId);
            Name = $"#{id} - {name}";
            lock (_instanceList)
            {
                // Dictionary.Add throws on a duplicate key; the id prefix keeps names unique even
                // when callers pass the same name.
                _instanceList.Add(Name, this);
            }
        }

        /// <summary>
        /// IsReadLockHeld and the other flags describe only the calling thread, so this string
        /// shows what the current thread holds, not the state seen by other threads.
        /// </summary>
        public override String ToString()
        {
            return $"{Name}: Read={(IsReadLockHeld ? "Y" : "N")}, Upgradeable={(IsUpgradeableReadLockHeld ? "Y" : "N")}, Write={(IsWriteLockHeld ? "Y" : "N")}";
        }

        #region Methods for requesting an operation in the context of a particular lock held

        /// <summary>
        /// If a read lock is already held (uprading to write locked is NOT a Lock "hold"
        /// level in this object; you must first get read lock, then write lock for an upgrade)
        /// then just do the operation. Otherwise obtain the lock and do the operation.
        /// </summary>
        public void DoInReadLock<TArg1>(Action<TArg1> Operation, TArg1 arg1)
        {
            // Any held mode already allows reading, so the delegate runs without entering again;
            // with NoRecursion, entering the read lock again would throw.
            if (IsReadLockHeld || IsUpgradeableReadLockHeld || IsWriteLockHeld)
            {
                Operation(arg1);
                return;
            }

            // The lock is entered before the try block, so the finally block releases it only
            // after it was actually taken.
            EnterTrackedReadLock();
            try
            {
                Operation(arg1);
            }
            finally
            {
                ExitTrackedReadLock();
            }
        }

        /// <summary>
        /// If a read lock is already held (uprading to write locked is NOT a Lock "hold"
        /// level in this object; you must first get read lock, then write lock for an upgrade)
        /// then just do the operation. Otherwise obtain the lock and do the operation.
        /// </summary>
        public void DoInReadLock<TArg1, TArg2>(Action<TArg1, TArg2> Operation, TArg1 arg1, TArg2 arg2)
        {
            if (IsReadLockHeld || IsUpgradeableReadLockHeld || IsWriteLockHeld)
            {
                Operation(arg1, arg2);
                return;
            }

            EnterTrackedReadLock();
            try
            {
                Operation(arg1, arg2);
            }
            finally
            {
                ExitTrackedReadLock();
            }
        }

        /// <summary>
        /// If a read lock is already held (uprading to write locked is NOT a Lock "hold"
        /// level in this object; you must first get read lock, then write lock for an upgrade)
        /// then just do the operation. Otherwise obtain the lock and do the operation.
        /// </summary>
        public void DoInReadLock<TArg1, TArg2, TArg3>(Action<TArg1, TArg2, TArg3> Operation, TArg1 arg1, TArg2 arg2, TArg3 arg3)
        {
            if (IsReadLockHeld || IsUpgradeableReadLockHeld || IsWriteLockHeld)
            {
                Operation(arg1, arg2, arg3);
                return;
            }

            EnterTrackedReadLock();
            try
            {
                Operation(arg1, arg2, arg3);
            }
            finally
            {
                ExitTrackedReadLock();
            }
        }

        /// <summary>
        /// Same pattern as the Action overloads; the delegate's result is returned from inside try,
        /// so the lock is still released afterwards.
        /// </summary>
        public TResult DoInReadLock<TResult>(Func<TResult> Operation)
        {
            if (IsReadLockHeld || IsUpgradeableReadLockHeld || IsWriteLockHeld)
            {
                return Operation();
            }

            EnterTrackedReadLock();
            try
            {
                return Operation();
            }
            finally
            {
                ExitTrackedReadLock();
            }
        }

        public TResult DoInReadLock<TArg1, TResult>(Func<TArg1, TResult> Operation, TArg1 arg1)
        {
            if (IsReadLockHeld || IsUpgradeableReadLockHeld || IsWriteLockHeld)
            {
                return Operation(arg1);
            }

            EnterTrackedReadLock();
            try
            {
                return Operation(arg1);
            }
            finally
            {
                ExitTrackedReadLock();
            }
        }

        public TResult DoInReadLock<TArg1, TArg2, TResult>(Func<TArg1, TArg2, TResult> Operation, TArg1 arg1, TArg2 arg2)
        {
            if (IsReadLockHeld || IsUpgradeableReadLockHeld || IsWriteLockHeld)
            {
                return Operation(arg1, arg2);
            }

            EnterTrackedReadLock();
            try
            {
                return Operation(arg1, arg2);
            }
            finally
            {
                ExitTrackedReadLock();
            }
        }

        public TResult DoInReadLock<TArg1, TArg2, TArg3, TResult>(Func<TArg1, TArg2, TArg3, TResult> Operation, TArg1 arg1, TArg2 arg2, TArg3 arg3)
        {
            if (IsReadLockHeld || IsUpgradeableReadLockHeld || IsWriteLockHeld)
            {
                return Operation(arg1, arg2, arg3);
            }

            EnterTrackedReadLock();
            try
            {
                return Operation(arg1, arg2, arg3);
            }
            finally
            {
                ExitTrackedReadLock();
            }
        }

        /// <summary>
        /// Rejects an upgrade from a plain read lock, because ReaderWriterLockSlim can enter write
        /// mode from an upgradeable read lock but not from an ordinary one.
        /// </summary>
        public void DoInWriteLock<TArg1>(Action<TArg1> Operation, TArg1 arg1)
        {
            // The warning is reported and the delegate never runs; callers can use
            // VerifyWriteLockHeld or the returned value to tell that nothing happened.
            if (IsReadLockHeld && !IsUpgradeableReadLockHeld)
            {
                LicenseHandler.AssertWarning($"{GetType().Name}[{Name}].DoInWriteLock({Operation.Method.Name})", false
                    , "Read lock is held but it is not upgradeable. Cannot upgrade to Write lock, aborting operation.");
                return;
            }

            // Checked after the read-lock guard: a thread already writing just runs the delegate,
            // while one holding an upgradeable read lock goes on to take the write lock.
            if (IsWriteLockHeld)
            {
                Operation(arg1);
                return;
            }

            EnterTrackedWriteLock();
            try
            {
                Operation(arg1);
            }
            finally
            {
                ExitTrackedWriteLock();
            }
        }
        public void DoInWriteLock<TArg1, TArg2>(Action<TArg1, TArg2> Operation, TArg1 arg1, TArg2 arg2)
        {
            if (IsReadLockHeld && !IsUpgradeableReadLockHeld)
            {
                LicenseHandler.AssertWarning($"{GetType().Name}[{Name}].DoInWriteLock({Operation.Method.Name})", false
                    , "Read lock is held but it is not upgradeable. Cannot upgrade to Write lock, aborting operation.");
                return;
            }

            if (IsWriteLockHeld)
            {
                Operation(arg1, arg2);
                return;
            }

            EnterTrackedWriteLock();
            try
            {
                Operation(arg1, arg2);
            }
            finally
            {
                ExitTrackedWriteLock();
            }
        }
        public void DoInWriteLock<TArg1, TArg2, TArg3>(Action<TArg1, TArg2, TArg3> Operation, TArg1 arg1, TArg2 arg2, TArg3 arg3)
        {
            if (IsReadLockHeld && !IsUpgradeableReadLockHeld)
            {
                LicenseHandler.AssertWarning($"{GetType().Name}[{Name}].DoInWriteLock({Operation.Method.Name})", false
                    , "Read lock is held but it is not upgradeable. Cannot upgrade to Write lock, aborting operation.");
                return;
            }

            if (IsWriteLockHeld)
            {
                Operation(arg1, arg2, arg3);
                return;
            }

            EnterTrackedWriteLock();
            try
            {
                Operation(arg1, arg2, arg3);
            }
            finally
            {
                ExitTrackedWriteLock();
            }
        }

        public TResult DoInWriteLock<TArg1, TResult>(Func<TArg1, TResult> Operation, TArg1 arg1)
        {
            if (IsReadLockHeld && !IsUpgradeableReadLockHeld)
            {
                LicenseHandler.AssertWarning($"{GetType().Name}[{Name}].DoInWriteLock({Operation.Method.Name})", false
                    , "Read lock is held but it is not upgradeable. Cannot upgrade to Write lock, aborting operation.");
                // The skipped case returns default(TResult), such as null or 0, which the caller
                // cannot tell apart from a real result of the same value.
                return default(TResult);
            }

            if (IsWriteLockHeld)
            {
                return Operation(arg1);
            }

            EnterTrackedWriteLock();
            try
            {
                return Operation(arg1);
            }
            finally
            {
                ExitTrackedWriteLock();
            }
        }

        public TResult DoInWriteLock<TArg1, TArg2, TResult>(Func<TArg1, TArg2, TResult> Operation, TArg1 arg1, TArg2 arg2)
        {
            if (IsReadLockHeld && !IsUpgradeableReadLockHeld)
            {
                LicenseHandler.AssertWarning($"{GetType().Name}[{Name}].DoInWriteLock({Operation.Method.Name})", false
                    , "Read lock is held but it is not upgradeable. Cannot upgrade to Write lock, aborting operation.");
                return default(TResult);
            }

            if (IsWriteLockHeld)
            {
                return Operation(arg1, arg2);
            }

            EnterTrackedWriteLock();
            try
            {
                return Operation(arg1, arg2);
            }
            finally
            {
                ExitTrackedWriteLock();
            }
        }

        public TResult DoInWriteLock<TArg1, TArg2, TArg3, TResult>(Func<TArg1, TArg2, TArg3, TResult> Operation, TArg1 arg1, TArg2 arg2, TArg3 arg3)
        {
            if (IsReadLockHeld && !IsUpgradeableReadLockHeld)
            {
                LicenseHandler.AssertWarning($"{GetType().Name}[{Name}].DoInWriteLock({Operation.Method.Name})", false
                    , "Read lock is held but it is not upgradeable. Cannot upgrade to Write lock, aborting operation.");
                return default(TResult);
            }

            if (IsWriteLockHeld)
            {
                return Operation(arg1, arg2, arg3);
            }

            EnterTrackedWriteLock();
            try
            {
                return Operation(arg1, arg2, arg3);
            }
            finally
            {
                ExitTrackedWriteLock();
            }
        }

        #endregion

        #region Methods used after using above methods to determine whether operation occurred or not

        /// <summary>
        /// Reading is allowed under any of the three modes, so only a thread holding none of them
        /// is reported.
        /// </summary>
        public bool VerifyReadLockHeld(string context)
        {
            if (!IsReadLockHeld && !IsUpgradeableReadLockHeld && !IsWriteLockHeld)
            {
                ReportLockNotHeld(context, "Read");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only write mode counts here; a read or upgradeable read lock alone still produces a
        /// report.
        /// </summary>
        public bool VerifyWriteLockHeld(string context)
        {
            if (!IsWriteLockHeld)
            {
                ReportLockNotHeld(context, "Write");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reports through LicenseHandler.AssertWarning with a false condition and returns normally
        /// without throwing.
        /// </summary>
        public void ReportLockNotHeld(string context, string requiredLock)
        {
            string strSummary = $"{context}; required {requiredLock} lock is not held, please correct code!";
            string strContext = $"{GetType().Name}.ReportLockNotHeld({requiredLock})";
            LicenseHandler.AssertWarning(strSummary, false, strContext);
        }

        #endregion

        #region Lock Tracking Support

        /// <summary>
        /// The thread id is removed before the lock is released, so a report never lists a thread
        /// that has already left.
        /// </summary>
        private void ExitTrackedReadLock()
        {
            int currThreadId = Thread.CurrentThread.ManagedThreadId;
            lock (_readerTrackingState)
            {
                // Contains guards against a thread that was never recorded; with NoRecursion a
                // thread holds the read lock at most once, so one removal clears it.
                if (_readLockHolders.Contains(currThreadId))
                {
                    _readLockHolders.Remove(currThreadId);
                }
            }

            ExitReadLock();
        }

        /// <summary>
        /// The id is recorded only after EnterReadLock returns, so a thread still waiting for a
        /// writer is never listed as a reader.
        /// </summary>
        private void EnterTrackedReadLock()
        {
            int currThreadId = Thread.CurrentThread.ManagedThreadId;

            // Call manager _first_ because this might block waiting on a writer
            EnterReadLock();

            lock (_readerTrackingState)
            {
                if (!_readLockHolders.Contains(currThreadId))
                {
                    _readLockHolders.Add(currThreadId);
                }
            }
        }

        /// <summary>
        /// The holder is cleared before ExitWriteLock, so once another writer can enter, the old id
        /// is already gone and the new writer's id does not get overwritten.
        /// </summary>
        private void ExitTrackedWriteLock()
        {
            // Reset to unowned _first_ because monitoring threads may
            // observe the lock->manager lock sequence when dumping status
            Interlocked.Exchange(ref _writeLockHolder, -1);

            ExitWriteLock();
        }

        /// <summary>
        /// Only one writer can hold the lock, so the single field is simply overwritten with this
        /// thread's id once the lock is granted.
        /// </summary>
        private void EnterTrackedWriteLock()
        {
            // Call manager _first_ because this might block waiting on other readers and writers
            EnterWriteLock();

            // Assume no other holders and record this writer immediately
            Interlocked.Exchange(ref _writeLockHolder, Thread.CurrentThread.ManagedThreadId);
        }

        /// <summary>
        /// Removes the instance from the static registry, so ReportAllLockHolders stops listing it;
        /// calling it twice does nothing the second time.
        /// </summary>
        internal void Unregister()
        {
            lock (_instanceList)
            {
                if (_instanceList.ContainsKey(Name))
                {
                    _instanceList.Remove(Name);
                }
            }
        }
        #endregion

        /// <summary>
        /// Produces text such as "Writer: 12, Readers: 7, 9", with "none" in place of an empty
        /// side.
        /// </summary>
        public string ReportLockHolders()
        {
            // The readers are read under _readerTrackingState, so the set is not changed while it
            // is enumerated.
            var writer = _writeLockHolder < 0 ? "none" : _writeLockHolder.ToString();
            // _writeLockHolder is read once without a lock, so the writer shown may have changed
            // by the time the report is used.
            string readers;
            lock (_readerTrackingState)
            {
                // String.Join on an empty set gives an empty string, which the next check turns
                // into "none".
                readers = String.Join(", ", _readLockHolders);
            }
            if (String.IsNullOrEmpty(readers))
            {
                readers = "none";
            }

            return $"Writer: {writer}, Readers: {readers}";
        }

        /// <summary>
        /// The registry is copied under its lock and reported outside it, so slow reporting does
        /// not block constructors or Unregister; the count line comes first, then one indented line
        /// per lock.
        /// </summary>
        public static string[] ReportAllLockHolders()
        {
            List<string> report = new List<string>();
            LicenseReaderWriterLock[] instances;
            lock (_instanceList)
            {
                instances = _instanceList.Values.ToArray();
            }

            report.Add($"{instances.Length} LicenseReaderWriterLock instance(s):");
            foreach (var item in instances)
            {
                report.Add($"  {item.Name}: {item.ReportLockHolders()}");
            }

            return report.ToArray();
        }
    }
}
