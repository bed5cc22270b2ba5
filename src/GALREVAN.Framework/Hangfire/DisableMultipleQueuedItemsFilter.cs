/*
 * The client-side OnCreating hook marks a job as queued by writing a hash in Hangfire storage. The
 * hash key is a SHA-256 digest of the job's type, method name and serialized arguments. A
 * distributed lock on that key guards both checking and setting the mark. The server-side
 * OnPerformed hook removes the mark, and OnCreated removes it when creation failed, so a later
 * enqueue is allowed again.
 */
using System.Security.Cryptography;
using System.Text;
using Hangfire.Client;
using Hangfire.Common;
using Hangfire.Server;
using Hangfire.Storage;

namespace GALREVAN.Framework.Hangfire
{
    /// <summary>
    /// While a job with the same method and arguments is enqueued and not yet performed, a second enqueue of it is
    /// cancelled. The mark goes when the job has been performed, or has failed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class DisableMultipleQueuedItemsFilter : JobFilterAttribute, IClientFilter, IServerFilter
    {
        /// <summary>
        /// If the lock cannot be acquired within this time, Hangfire throws instead of waiting
        /// further.
        /// </summary>
        private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(10);

        public void OnCreating(CreatingContext filterContext)
        {
            var key = GetFingerprintKey(filterContext.Job);
            // Holding the lock makes the check and the write one step, so two clients enqueueing
            // at once cannot both see no mark.
            using (filterContext.Connection.AcquireDistributedLock(key + ":lock", LockTimeout))
            {
                var fingerprint = filterContext.Connection.GetAllEntriesFromHash(key);
                if (fingerprint != null && fingerprint.ContainsKey("Timestamp"))
                {
                    // Cancelling here stops the duplicate from being created at all.
                    filterContext.Canceled = true;
                    return;
                }

                // Only the key's presence is checked; the timestamp value is not read back by this
                // filter.
                filterContext.Connection.SetRangeInHash(key, new Dictionary<string, string>
                {
                    { "Timestamp", DateTime.UtcNow.ToString("o") }
                });
            }
        }

        public void OnCreated(CreatedContext filterContext)
        {
            // When creation failed after the mark was written, the mark is removed, or every later
            // enqueue of the job would be cancelled; cancelled creations wrote no mark, so they
            // are skipped.
            if (filterContext.Exception != null && !filterContext.Canceled)
            {
                RemoveFingerprint(filterContext.Connection, filterContext.Job);
            }
        }

        /// <summary>
        /// Nothing happens here, so the mark stays while the job runs and a new copy cannot be
        /// enqueued during the run.
        /// </summary>
        public void OnPerforming(PerformingContext filterContext)
        {
        }

        public void OnPerformed(PerformedContext filterContext)
        {
            RemoveFingerprint(filterContext.Connection, filterContext.BackgroundJob.Job);
        }

        /// <summary>
        /// Takes the same lock as OnCreating and deletes the hash in one committed write
        /// transaction.
        /// </summary>
        private static void RemoveFingerprint(IStorageConnection connection, Job job)
        {
            var key = GetFingerprintKey(job);
            using (connection.AcquireDistributedLock(key + ":lock", LockTimeout))
            using (var transaction = connection.CreateWriteTransaction())
            {
                transaction.RemoveHash(key);
                transaction.Commit();
            }
        }

        private static string GetFingerprintKey(Job job)
        {
            // Jobs with the same method but different argument values, such as Sync(1) and
            // Sync(2), get different keys; the same arguments in another order also give a
            // different key.
            var fingerprint = $"{job.Type.FullName}.{job.Method.Name}.{SerializationHelper.Serialize(job.Args)}";
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint));
            // The hex digest keeps keys a fixed length whatever the arguments' size.
            return "fingerprint:" + Convert.ToHexString(hash);
        }
    }
}
