/*
 * Estimates a current delay from reported samples. Update filters each sample and collects
 * accepted ones. Once at least ten are held and twenty seconds have passed, it condenses them into
 * one value and pushes that into a four-slot history. Current then returns a weighted average of
 * that history. All state is guarded by locking on the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrodor.DataFlow.Measures
{
    class DelayMeasureImpl1 : DelayMeasure
    {
        static readonly TimeSpan SamplingTime = TimeSpan.FromSeconds(20);

        TimeSpan currentdelay = TimeSpan.FromSeconds(15);
        DateTime lasttime = Chronos.UtcNow;
        List<double> delaylist = new List<double>();
        readonly double[] maxdelaylog = new double[4];

        public DelayMeasureImpl1()
        {
            maxdelaylog[0] = 8;
        }
        public override TimeSpan Current
        {
            get
            {
                lock (this)
                {
                    return currentdelay;
                }
            }
        }

        public override bool Update(TimeSpan delay, TimeSpan worstInterval)
        {
            if (delay > worstInterval)
                return false;

            var now = Chronos.UtcNow;
            lock (this)
            {
                if (delay.TotalSeconds > currentdelay.TotalSeconds + 5)
                {
                    // current delay is taking too much time; dismiss this sample
                    return false;
                }

                if (this.ReadyToSwitch(now, worstInterval))
                {
                    this.SwitchSample(now, delay);
                    this.UpdateInterval();
                }
                // The sample that triggers a switch goes into the freshly cleared list and starts
                // the next batch.
                delaylist.Add(delay.TotalSeconds);
            }

            return true;
        }
        bool ReadyToSwitch(DateTime now, TimeSpan worstInterval)
        {
            if (delaylist.Count < 10)
                return false;
            if (now - lasttime < SamplingTime)
                return false;
            return true;
        }

        void SwitchSample(DateTime now, TimeSpan delay)
        {
            var newa = delaylist.ToArray();
            Array.Sort(newa);
            int percentile = 80;
            // Keeps the lowest 80 percent of samples plus one, then scales their mean by 2 / 0.8 =
            // 2.5. Ten samples whose lowest nine average 4 s give 10 s.
            int endIndex = 1 + newa.Length * percentile / 100;
            var med = newa.Take(endIndex).Average() * 2;
            med /= percentile / 100.0;

            Array.Copy(maxdelaylog, 0, maxdelaylog, 1, maxdelaylog.Length - 1);
            maxdelaylog[0] = med;

            lasttime = now;
            delaylist.Clear();
        }
        void UpdateInterval()
        {
            // Skips empty slots and caps entries at 30 s. Reversing the order gives the newest
            // slot the largest weight, so history [10, 8, 0, 0] gives (8·1 + 10·2) / 3 ≈ 9.33 s.
            var f = maxdelaylog.Where(e => e > 0).Select(e => Math.Min(e, 30)).ToArray();
            if (f.Length == 0)
                return;

            double lastDelay = 0;
            int i = 1;
            foreach (var e in f.Reverse())
            {
                lastDelay += e * i;
                i++;
            }
            lastDelay /= f.Length * (f.Length + 1) / 2;

            var delay = TimeSpan.FromSeconds(lastDelay);
            currentdelay = delay;
        }
    }
}
