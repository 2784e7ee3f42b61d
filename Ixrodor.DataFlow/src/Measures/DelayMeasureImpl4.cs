namespace Ixrodor.DataFlow.Measures
{
    using System;
    using Chronos;

    /// <summary>
    /// A particle filtering implementation of the delay measure.
    /// </summary>
    internal class DelayMeasureImpl4 : DelayMeasure
    {
        readonly Random rng = new Random();

        readonly Particle[] p1 = new Particle[100];
        readonly Particle[] p2 = new Particle[100];
        readonly double[] sort = new double[100];

        DateTime lastUpdated = DateTime.MinValue;

        /// <summary>
        /// Constructs a DelayMeasureImpl4 object.
        /// </summary>
        public DelayMeasureImpl4()
        {
            for (int i = 0; i < this.p1.Length; i++)
            {
                // Initial guesses are whole seconds from 0 to 9, each with an equal weight of
                // 0.01.
                this.p1[i].position = this.rng.Next(10);
                this.p1[i].accuracy = 1d / this.p1.Length;
            }
        }

        /// <summary>
        /// Gets the current delay estimation.
        /// </summary>
        public override TimeSpan Current
        {
            get
            {
                double sum = 0;
                double cnt = 0;

                lock (this)
                {
                    for (int i = 0; i < this.p1.Length; i++)
                    {
                        sum += this.p1[i].position;
                        cnt++;
                    }

                    double mean = sum / cnt;

                    double vsum = 0;

                    for (int i = 0; i < this.p1.Length; i++)
                    {
                        double d = this.p1[i].position - mean;
                        vsum += d * d;
                    }

                    double sd = Math.Sqrt(vsum / cnt);

                    // Positions 2 and 4 give a mean of 3 and an SD of 1, so this reports 4
                    // seconds.
                    return TimeSpan.FromSeconds(mean + sd);
                }
            }
        }

        /// <summary>
        /// Updates the estimation with a new sample.
        /// </summary>
        /// <param name="delay">The new delay sample.</param>
        /// <param name="worstInterval">The worst transmit interval.</param>
        /// <returns>true if the particles were resampled.</returns>
        public override bool Update(TimeSpan delay, TimeSpan worstInterval)
        {
            double pos = delay.TotalSeconds;

            lock(this)
            {
                Console.WriteLine("sample = {0:0.00}", pos);

                double bestDist = double.MaxValue;
                int bestI = int.MinValue;
                
                for (int i = 0; i < this.p1.Length; i++)
                {
                    double d = Math.Abs(this.p1[i].position - pos);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        bestI = i;
                    }
                }

                double pos2 = this.p1[bestI].position;

                // Each particle gains 1/(d²+1)/N, d being its distance to the particle nearest the
                // sample, so a particle at distance 0 adds 1/N and one at distance 1 adds 1/(2N).
                for (int i = 0; i < this.p1.Length; i++)
                {
                    double d = Math.Abs(this.p1[i].position - pos2);

                    this.p1[i].accuracy += 1 / (d * d + 1) / this.p1.Length;
                }

                DateTime now = Chronos.UtcNow;

                // lastUpdated starts at DateTime.MinValue, so the first call always resamples.
                // Weight added above is kept even when this returns false, so it builds up over
                // the five-second window.
                if (now - lastUpdated < TimeSpan.FromSeconds(5))
                {
                    return false;
                }

                double sum = 0;
                for (int i = 0; i < this.p1.Length; i++)
                {
                    sum += this.p1[i].accuracy;
                }
                // Normalizes the weights to sum to 1. The sum is positive because weights start at
                // 1/N and only ever grow.
                double adj = 1 / sum;
                for (int i = 0; i < this.p1.Length; i++)
                {
                    this.p1[i].accuracy *= adj;
                }

                // Builds cumulative weights for resampling: sort[i] sums the weights of particles 0
                // to i. With equal weights of 0.01, sort[i] is 0.01 * (i + 1), ending at 1.
                this.sort[0] = this.p1[0].accuracy;
                for (int i = 1; i < this.p1.Length; i++)
                {
                    this.sort[i] = this.sort[i - 1] + this.p1[i].accuracy;
                }
                for (int i = 0; i < this.p2.Length; i++)
                {
                    double e = this.rng.NextDouble();
                    // When e is not found, BinarySearch returns the bitwise complement of the
                    // index of the first larger entry. The next line turns that back into an
                    // index.
                    int index = Array.BinarySearch(this.sort, e);
                    if (index < 0)
                    {
                        index = ~index;
                    }
                    // Clamps the index for an e above the last cumulative entry, where the
                    // complement would equal the array length.
                    index = Math.Max(0, Math.Min(this.p1.Length - 1, index));
                    // Adds uniform jitter in [-1, 1) seconds so resampled copies of one particle
                    // spread out.
                    double err = this.rng.NextDouble() * 2 - 1;
                    this.p2[i].position = this.p1[index].position + err;
                    this.p2[i].accuracy = this.p1[index].accuracy;
                }

                this.lastUpdated = now;

                // p2 is filled completely before this copy, so no draw reads a particle already
                // overwritten in this round.
                this.p2.CopyTo(this.p1, 0);
            }

            return true;
        }

        struct Particle
        {
            public double position;

            public double accuracy;
            
            public override string ToString()
            {
                return string.Format("p={0:0.00}, a={1:0.00}", this.position, this.accuracy);
            }
        }
    }
}
