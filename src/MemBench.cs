using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace RetroKelvinPro
{
    /// <summary>
    /// RAM bandwidth and latency with plain managed code: sequential read and write over a
    /// buffer far larger than any cache, and a dependent pointer chase through a shuffled one.
    /// </summary>
    internal static class MemBench
    {
        const int BufferMB = 64;
        const int Passes = 3;
        const int ChaseSteps = 4000000;
        /// <summary>Keeps the measured loops' results alive, so no loop is optimised away.</summary>
        static long _sink;

        public static string Run()
        {
            long[] buf = new long[BufferMB * 1024 * 1024 / 8];
            double bytes = buf.Length * 8.0;

            // Best of several passes, so one interrupted pass does not drag the figure down.
            double writeBest = double.MaxValue, readBest = double.MaxValue;
            for (int p = 0; p < Passes; p++)
            {
                Stopwatch sw = Stopwatch.StartNew();
                for (int i = 0; i < buf.Length; i++) buf[i] = i + p;
                writeBest = Math.Min(writeBest, sw.Elapsed.TotalSeconds);

                sw.Restart();
                long sum = 0;
                for (int i = 0; i < buf.Length; i++) sum += buf[i];
                readBest = Math.Min(readBest, sw.Elapsed.TotalSeconds);
                _sink += sum;
            }
            buf = null;

            // One random cycle through every slot (Sattolo's shuffle): each load needs the one
            // before it, so the time per step is the memory's random-access latency.
            int[] next = new int[BufferMB * 1024 * 1024 / 4];
            for (int i = 0; i < next.Length; i++) next[i] = i;
            Random rnd = new Random();
            for (int i = next.Length - 1; i > 0; i--)
            {
                int j = rnd.Next(i);
                int t = next[i]; next[i] = next[j]; next[j] = t;
            }
            int at = 0;
            Stopwatch chase = Stopwatch.StartNew();
            for (int i = 0; i < ChaseSteps; i++) at = next[at];
            double ns = chase.Elapsed.TotalMilliseconds * 1e6 / ChaseSteps;
            _sink += at;

            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Read bandwidth     " + (bytes / 1048576.0 / readBest).ToString("0", inv) + " MB/s");
            sb.AppendLine("Write bandwidth    " + (bytes / 1048576.0 / writeBest).ToString("0", inv) + " MB/s");
            sb.AppendLine("Random latency     " + ns.ToString("0.0", inv) + " ns");
            sb.AppendLine();
            sb.Append("(" + BufferMB + " MB buffers, best of " + Passes + " passes)");
            return sb.ToString();
        }
    }
}
