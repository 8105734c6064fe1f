/*
 * Carries a status message and a progress value, both settable, so ProgressReporter can rescale
 * Progress after the report is built.
 */
namespace ProtocolsLibrary.Reporter
{
    public class ProgressReport
    {
        public string Message { get; set; }
        public double Progress { get; set; }
        public ProgressReport(string message, double progress)
        {
            Message = message;
            Progress = progress;
        }
    }
}
