/*
 * Runs a set number of background threads doing floating-point arithmetic until stopped, each
 * counting finished chunks in its own slot of one shared array. Total sums those slots into an
 * operation count. Stop only clears the running flag, so each thread still finishes its current
 * chunk.
 */
using System;
using System.Threading;

namespace LanmeLio.CoolCheck
{
    /// <summary>Steady arithmetic at full speed on a given number of threads.</summary>
    internal sealed class StressLoad
    {
        public const string Kind = "floating-point arithmetic";

        private const int Chunk = 100000;     // operations between two updates of the count
        private const int Stride = 16;        // keeps each thread's count on its own cache line

        private readonly Thread[] threads;
        private readonly long[] counts;
        private volatile bool running;

        public StressLoad(int threads)
        {
            // A thread count of zero or less still gets one thread.
            this.threads = new Thread[Math.Max(1, threads)];
            counts = new long[this.threads.Length * Stride];
        }

        public void Start()
        {
            running = true;
            for (int i = 0; i < threads.Length; i++)
            {
                // Each thread's slot is 16 longs (128 bytes) past the previous one.
                int slot = i * Stride;
                threads[i] = new Thread(() => Work(slot)) { IsBackground = true, Name = "Load " + i, Priority = ThreadPriority.BelowNormal };
                threads[i].Start();
            }
        }

        /// <summary>Operations done so far by all threads.</summary>
        public double Total()
        {
            long sum = 0;
            for (int i = 0; i < counts.Length; i += Stride) sum += Interlocked.Read(ref counts[i]);
            // Only whole chunks count: for example, three increments across all threads give
            // 300000 operations.
            return (double)sum * Chunk;
        }

        public void Stop() { running = false; }

        private void Work(int slot)
        {
            double x = 1, y = 0.5;
            while (running)
            {
                for (int k = 0; k < Chunk; k++)
                {
                    x = x * 1.0000001 + y;
                    y = y * 0.9999999 - 1e-9;
                    if (x > 1e6) x = 1;
                }
                Interlocked.Increment(ref counts[slot]);
            }
            GC.KeepAlive(x + y);
        }
    }
}
