/*
 * Keeps all conversion jobs in one shared dictionary keyed by a random int and guarded by a lock
 * on the single instance. AddJob prunes finished jobs older than LifeTime, so pruning happens only
 * when a job is added. It then draws keys until one is free. GetJob returns null for an unknown or
 * pruned key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HttpCommander
{
    /// <summary>The video conversion jobs by key; a finished job is kept for LifeTime seconds for its last progress.</summary>
    public sealed class VideoConversionProgress
    {
        public const int LifeTime = 900; // seconds

        private static readonly VideoConversionProgress instance = new VideoConversionProgress();
        private readonly Dictionary<int, VideoConversionJob> collection = new Dictionary<int, VideoConversionJob>();
        private readonly Random random = new Random();

        public static VideoConversionProgress Instance
        {
            get { return instance; }
        }

        public VideoConversionJob AddJob(string inputFile, string outputFile)
        {
            lock (this)
            {
                DateTime expired = DateTime.UtcNow.AddSeconds(-LifeTime);
                // The test ">= Completed" covers Completed and Error through their enum order, so
                // a running job is never pruned. ToList copies the keys, because removing entries
                // while enumerating the dictionary would throw.
                foreach (int old in collection.Where(p => p.Value.JobState >= VideoConversionJob.State.Completed && p.Value.FinishedDateTime < expired).Select(p => p.Key).ToList())
                    collection.Remove(old);

                int key;
                do
                {
                    key = random.Next();
                }
                while (collection.ContainsKey(key));
                var job = new VideoConversionJob(key, inputFile, outputFile);
                collection.Add(key, job);
                return job;
            }
        }

        public VideoConversionJob GetJob(int key)
        {
            lock (this)
            {
                VideoConversionJob job;
                collection.TryGetValue(key, out job);
                return job;
            }
        }
    }
}
