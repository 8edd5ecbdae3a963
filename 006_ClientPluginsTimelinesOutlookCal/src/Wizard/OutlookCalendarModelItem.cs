/*
 * Wraps an OutlookCalendarFolder with a checked flag for data binding, raising PropertyChanged
 * only when a setter receives a different value.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        private bool _isChecked;
        private OutlookCalendarFolder _outlookCalendarFolder;

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked == value)
                    return;

                _isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get { return _outlookCalendarFolder; }
            set
            {
                // Comparison is by reference, so assigning a distinct folder object with equal
                // contents still raises PropertyChanged.
                if (ReferenceEquals(_outlookCalendarFolder, value))
                    return;

                _outlookCalendarFolder = value;
                OnPropertyChanged("OutlookCalendarFolder");
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The empty delegate keeps the event non-null even with no subscribers, which is why
        /// OnPropertyChanged invokes it without a null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
