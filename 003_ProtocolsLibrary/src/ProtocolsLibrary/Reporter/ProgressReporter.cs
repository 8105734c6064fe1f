/*
 * Turns raw progress values into percentages of Total and passes each one, as a new
 * ProgressReport, to the callback given at construction.
 */
namespace ProtocolsLibrary.Reporter
{
    public class ProgressReporter
    {
        private ProgressReport _currentProgressReport;
        private readonly Action<ProgressReport> _onProgressChanged;
        public double Total { get; set; }
        public ProgressReporter(Action<ProgressReport> onProgressChanged)
        {
            _onProgressChanged = onProgressChanged;
        }
        public void Report(string message, double progress)
        {
            _currentProgressReport = new ProgressReport(message, progress);
            // Rescales to a percentage: progress 25 with Total 200 gives 12.5. If Total is left at
            // its default of 0, the division gives infinity or NaN.
            _currentProgressReport.Progress = 100 * (_currentProgressReport.Progress / Total);
            _onProgressChanged.Invoke(_currentProgressReport);
        }
        public void Complete()
        {
            // Completion is sent as an empty message with progress 0, not 100, and is not scaled
            // by Total.
            _onProgressChanged.Invoke(new ProgressReport(string.Empty, 0));
        }
    }
}
