/*
 * An attached property that lets a view model close a WPF dialog by setting a bound flag.
 */
using System.Windows;

namespace TelteVex.Infrastructure
{
    /// <summary>
    /// Sets a dialog's DialogResult to true when the view model's SignalClose, bound to this property, turns true.
    /// </summary>
    public static class DialogCloser
    {
        public static readonly DependencyProperty SignalCloseProperty = DependencyProperty.RegisterAttached(
            "SignalClose", typeof(bool), typeof(DialogCloser), new PropertyMetadata(false, OnSignalCloseChanged));

        public static bool GetSignalClose(DependencyObject target)
        {
            return (bool)target.GetValue(SignalCloseProperty);
        }

        public static void SetSignalClose(DependencyObject target, bool value)
        {
            target.SetValue(SignalCloseProperty, value);
        }

        private static void OnSignalCloseChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            // Only a Window reacts, and only when the new value is true; a change back to false
            // does nothing.
            if (target is Window window && e.NewValue is true)
            {
                // Setting DialogResult closes a window opened with ShowDialog and returns true
                // from that call.
                window.DialogResult = true;
            }
        }
    }
}
