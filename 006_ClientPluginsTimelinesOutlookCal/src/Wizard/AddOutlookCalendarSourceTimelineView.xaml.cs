/*
 * Code-behind for the add-calendar wizard view; its constructor only loads the markup-defined
 * layout.
 */
using Finkit.ManicTime.Client.Main.Views;
using System.Windows;
using System.Windows.Media.Animation;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
        public AddOutlookCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}
