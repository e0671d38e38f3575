/*
 * Draws a 20-block text progress bar on one console line and redraws it with a carriage return
 * only when its text changes. Report and Dispose share a lock, nothing is drawn when output is
 * redirected, and Dispose ends the line only if something was drawn.
 */
using System;

namespace Sony.Norraro.Utility.ConsoleUtility
{
    public class ConsoleProgressBar : IDisposable, IProgress<double>
    {
        private const int BlockCount = 20;
        private readonly object _lock = new object();
        private string _currentText = string.Empty;
        private bool _disposed;

        public void Report(double value)
        {
            value = Math.Max(0, Math.Min(1, value));
            // Clamped to 0 through 1 first; 0.57 gives (int)11.4 = 11 filled blocks.
            var blocks = (int)(value * BlockCount);
            var text = $"[{new string('#', blocks)}{new string('-', BlockCount - blocks)}] {value:P0}";
            lock (_lock)
            {
                if (_disposed || text == _currentText || Console.IsOutputRedirected)
                {
                    return;
                }

                // Padding to the previous length blanks any leftover characters of a longer
                // earlier text.
                Console.Write("\r" + text.PadRight(_currentText.Length));
                _currentText = text;
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (!_disposed && _currentText.Length > 0)
                {
                    Console.WriteLine();
                }

                _disposed = true;
            }
        }
    }
}
