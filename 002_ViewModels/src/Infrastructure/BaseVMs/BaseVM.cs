/*
 * Base for view models that raise property-change notifications and keep per-property validation
 * messages for INotifyDataErrorInfo binding. Derived classes call AddError and ClearErrors, and
 * each raises ErrorsChanged for that property when the stored messages change. HasErrors turns
 * true once any property holds a message. SignalClose raises PropertyChanged only when its value
 * actually changes.
 */
using System.Collections;
using System.ComponentModel;

namespace TelteVex.Infrastructure.BaseVMs
{
    public abstract class BaseVM : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        /// <summary>
        /// A property stays a key only while it has at least one message, so the dictionary's count
        /// gives HasErrors directly.
        /// </summary>
        private readonly Dictionary<string, List<string>> _errorsByProperty = new();

        private bool _signalClose;

        public event PropertyChangedEventHandler? PropertyChanged;

        public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

        public bool SignalClose
        {
            get => _signalClose;
            set
            {
                if (value != _signalClose)
                {
                    _signalClose = value;
                    OnPropertyChanged(nameof(SignalClose));
                }
            }
        }

        public bool HasErrors => _errorsByProperty.Count > 0;

        public IEnumerable GetErrors(string? propertyName)
        {
            // A null name or a property without messages yields an empty sequence rather than
            // null.
            return propertyName != null && _errorsByProperty.TryGetValue(propertyName, out List<string>? errors)
                ? errors
                : Enumerable.Empty<string>();
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void AddError(string propertyName, string message)
        {
            if (!_errorsByProperty.TryGetValue(propertyName, out List<string>? errors))
            {
                errors = new List<string>();
                _errorsByProperty.Add(propertyName, errors);
            }

            errors.Add(message);
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }

        protected void ClearErrors(string propertyName)
        {
            if (_errorsByProperty.Remove(propertyName))
            {
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            }
        }
    }
}
