// Host stand-in: the add-timeline wizard's page model, views and the text they show.
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Client.Main.Views
{
    /// <summary>
    /// Supplies the host types that the wizard pages and views use. WizardModel raises
    /// PropertyChanged on every set of IsRefreshing or ShowCancelButton, even when the value is
    /// unchanged, and raises CloseRequested through OnCloseRequested. TimelineEditorWizardState
    /// appends to its added and updated lists without checking for duplicates. ViewHelper writes
    /// errors and messages to the application log, and a null error writes nothing.
    /// ClientColorHelper splits an int into bytes from high to low as alpha, red, green and blue,
    /// so 0x80FF0000 gives alpha 128 and red 255.
    /// </summary>
    public class ViewControl : UserControl
    {
    }

    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        private bool isRefreshing;
        private bool showCancelButton;

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<Finkit.ManicTime.Client.Views.MessageButtons> CloseRequested;

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public TState State { get; set; }
        public object WindowHost { get; set; }

        public bool IsRefreshing
        {
            get => isRefreshing;
            set
            {
                isRefreshing = value;
                OnPropertyChanged(nameof(IsRefreshing));
            }
        }

        public bool ShowCancelButton
        {
            get => showCancelButton;
            set
            {
                showCancelButton = value;
                OnPropertyChanged(nameof(ShowCancelButton));
            }
        }

        public abstract bool IsLastPage { get; }

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(Finkit.ManicTime.Client.Views.MessageButtons result) => CloseRequested?.Invoke(this, result);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Windows.Media.Color FromArgb(int argb) =>
            System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string genericTypeName);
    }

    /// <summary>The timeline being edited, if any, and the timelines the wizard adds or updates.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public List<Timeline> AddedTimelines { get; } = new List<Timeline>();
        public List<Timeline> UpdatedTimelines { get; } = new List<Timeline>();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }

    /// <summary>The host shows these in dialogs; the stand-in writes them to the log.</summary>
    public static class ViewHelper
    {
        public static void ShowError(object owner, Exception error)
        {
            if (error != null)
                ApplicationLog.WriteError(error);
        }

        public static void ShowMessage(object owner, string caption, string message, MessageButtons buttons) =>
            ApplicationLog.WriteInfo("{0}: {1}", caption, message);
    }
}

namespace Finkit.ManicTime.Client.Views.TimelineEditor
{
    public static class WebClientConstants
    {
        public const string ExchangeCalendarServiceName = "Exchange calendar";
        public const string ExchangeIconPath = "Images/Exchange32.png";
    }
}

namespace Finkit.ManicTime.Client.Views.WizardWindow
{
    public static class WizardStrings
    {
        public const string CLI_ADDTIMELINE_OFFICE365CALENDAR_DESCRIPTION = nameof(CLI_ADDTIMELINE_OFFICE365CALENDAR_DESCRIPTION);
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    public static class WebTopics
    {
        public const string HelpAddGoogleTimeline = "help/add-google-calendar-timeline";
        public const string HelpAddExchangeTimeline = "help/add-exchange-calendar-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>The stand-in has no translation tables: a key reads as itself.</summary>
    public class Translation : ITranslator
    {
        public static Translation Current { get; } = new Translation();

        public string this[string key] => key;

        public string GetTranslation(string key) => key;
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand : ICommand
    {
        private readonly Action execute;
        private bool canExecute = true;

        public DelegateCommand(Action execute) => this.execute = execute;

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get => canExecute;
            set
            {
                canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        bool ICommand.CanExecute(object parameter) => canExecute;

        public void Execute(object parameter) => execute();
    }
}
