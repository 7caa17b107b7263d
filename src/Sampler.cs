using System;
using System.Threading;
using LanmeLio.Kit;

namespace LanmeLio.CoolCheck
{
    /// <summary>
    /// Reads the sensors about once a second on its own thread and posts each sample, with the
    /// work done per second since the previous one. Owns the sensor set.
    /// </summary>
    internal sealed class Sampler : IDisposable
    {
        private readonly SensorSet sensors;
        private readonly Func<double> workDone;
        private readonly Action<Sample> post;
        private readonly ManualResetEvent stop = new ManualResetEvent(false);
        private Thread thread;

        public Sampler(SensorSet sensors, Func<double> workDone, Action<Sample> post)
        {
            this.sensors = sensors;
            this.workDone = workDone;
            this.post = post;
        }

        public void Start()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "Sampler", Priority = ThreadPriority.AboveNormal };
            thread.Start();
        }

        private void Loop()
        {
            double lastTime = AppClock.Seconds, lastWork = workDone();
            double due = lastTime + 1;
            while (!stop.WaitOne(Math.Max(0, (int)((due - AppClock.Seconds) * 1000))))
            {
                due = Math.Max(due + 1, AppClock.Seconds + 0.5);
                try
                {
                    Sample s = sensors.Read();
                    double now = AppClock.Seconds, work = workDone();
                    // A total that went down belongs to a new load, counted from zero.
                    double done = work >= lastWork ? work - lastWork : work;
                    s.Time = now;
                    s.WorkRate = now > lastTime ? done / (now - lastTime) : double.NaN;
                    lastTime = now;
                    lastWork = work;
                    post(s);
                }
                catch (Exception ex) { KitProgram.LogError(ex); }
            }
        }

        public void Dispose()
        {
            stop.Set();
            if (thread != null) thread.Join(5000);
            sensors.Dispose();
        }
    }
}
