/*
 * Reports the fraction of count items done to an IProgress, with a lock serializing updates. While
 * fewer calls have been made than savedItemsCount, the report stays at saved/count. With count 10
 * and saved 3, the first three calls report 0.3 and the fourth reports 0.4.
 */
using System;
using System.Collections.Concurrent;

namespace AlvoVex.Services.Implementations
{
    public class ProgressService
    {
        private IProgress<double> _progress;
        private readonly object _lockObject = new object();
        private int _count;
        private int _savedItemsCount;
        private volatile int _currentCount;

        public ProgressService(IProgress<double> progress, int count, int savedItemsCount)
        {
            _progress = progress;
            _count = count;
            _savedItemsCount = savedItemsCount;
            _currentCount = 0;
        }

        public void AddOneAndReport(string description = null)
        {
            lock (_lockObject)
            {
                if (_savedItemsCount > _currentCount)
                {
                    _currentCount++;
                    CurrentStatus = (double)_savedItemsCount / (double)_count;
                }
                else
                {
                    _currentCount++;
                    CurrentStatus = (double)_currentCount / (double)_count;
                }

                _progress.Report(CurrentStatus);
            }
        }

        /// <summary>
        /// Reports zero without resetting the counter or CurrentStatus, so the next AddOneAndReport
        /// continues from the earlier count.
        /// </summary>
        public void ResetAndReport()
        {
            _progress.Report(0.0);
        }

        public double CurrentStatus { get; private set; }

        public int FullCount
        {
            get { return _count; }
        }
    }
}
