using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// One calendar of the account in the wizard's list; a change of the check is notified so the
    /// check box follows a selection restored in code.
    /// </summary>
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        private bool isChecked;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                if (isChecked == value)
                    return;
                isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public SolidColorBrush BackgroundColor { get; set; }
    }
}
