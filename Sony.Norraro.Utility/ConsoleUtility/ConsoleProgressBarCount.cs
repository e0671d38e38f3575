/*
 * Count-driven progress bar: each Increment bumps the counter atomically and reports count/total,
 * so 3 of 12 shows 25%, and a total of 0 reports complete.
 */
using System.Threading;

namespace Sony.Norraro.Utility.ConsoleUtility
{
    public class ConsoleProgressBarCount : ConsoleProgressBar
    {
        private readonly int _total;
        private int _count;

        public ConsoleProgressBarCount(int total)
        {
            _total = total;
        }

        public void Increment()
        {
            var count = Interlocked.Increment(ref _count);
            Report(_total == 0 ? 1 : (double)count / _total);
        }
    }
}
