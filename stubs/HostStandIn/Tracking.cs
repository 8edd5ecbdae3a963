// Host stand-in: document tracking, the types the document plug-ins implement and call.
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using UIAComWrapper;

namespace ManicTime
{
    /// <summary>
    /// Declares the document-retriever contracts that a plug-in implements, along with the helpers
    /// it calls. DocumentRetreiverBase.GetDocument runs CheckForProcess first and calls
    /// GetDocumentFromProcess only when that check passes; otherwise it returns null. DocumentCache
    /// matches another application when the process name and window title are equal, and it counts
    /// as current for any option except NoCache. AutomationPath starts at the window's element and,
    /// for each rule in order, takes the first child with that control type and name, giving null
    /// once any step misses. GetUrlValue accepts only an absolute URI, and
    /// MarshalEx.GetActiveObject throws on every call.
    /// </summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }
        public string DocumentName { get; set; }
        public string DocumentType { get; set; }
    }

    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public string WindowTitle { get; set; }
        public IntPtr WindowHandle { get; set; }
        public int? ProcessId { get; set; }
        public int? ProductMajorPart { get; set; }
    }

    public enum DocumentCacheOption
    {
        NoCache,
        PerProcess,
        PerWindow,
        DoNotExpire
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
        public int CallOrder { get; set; }
    }

    /// <summary>
    /// A document kept for the application it was read from; it matches while the process and
    /// the window title stay the same. The stand-in keeps no expiry clock.
    /// </summary>
    public class DocumentCache
    {
        private readonly ApplicationInfo application;
        private readonly DocumentCacheOption cacheOption;

        public DocumentCache(ApplicationInfo application, DocumentInfo document, DocumentCacheOption cacheOption)
        {
            this.application = application;
            this.cacheOption = cacheOption;
            Document = document;
        }

        public DocumentInfo Document { get; }

        public bool IsUpToDate() => cacheOption != DocumentCacheOption.NoCache;

        public bool IsMatch(ApplicationInfo other) =>
            other.ProcessName == application.ProcessName && other.WindowTitle == application.WindowTitle;
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    /// <summary>
    /// Reads a document only for the application's own process.
    /// </summary>
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application) =>
            CheckForProcess(application) ? GetDocumentFromProcess(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentFromProcess(ApplicationInfo application);
    }

    public interface IAutomationDocumentRetreiver
    {
        bool TestRules(IntPtr windowHandle);

        DocumentInfo GetDocumentFromProcess(IntPtr windowHandle);
    }
}

namespace ManicTime.Client.Plugins.EdgeChromium
{
    public static class EdgeChromiumHelper
    {
        public static bool IsEdgeChromium(string processName) =>
            string.Equals(processName, "msedge", StringComparison.OrdinalIgnoreCase);
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        // There is no COM on this machine, so no program is ever found running.
        public static object GetActiveObject(string progId) =>
            throw new COMException($"{progId} is not running (no COM on this machine).", MK_E_UNAVAILABLE);
    }

    public static class ReflectionDynamicWrapperExtension
    {
        public static dynamic AsDynamic(this object comObject) => comObject;
    }
}

namespace Plugins.Common
{
    public class AutomationNodeRule
    {
        public AutomationNodeRule(ControlType controlType, string name)
        {
            ControlType = controlType;
            Name = name;
        }

        public ControlType ControlType { get; }
        public string Name { get; }
    }

    /// <summary>
    /// A path of rules from a window's element down to the element whose value is read.
    /// </summary>
    public class AutomationPath
    {
        private readonly AutomationNodeRule[] rules;
        private readonly ILogger logger;
        private readonly bool logMisses;

        public AutomationPath(AutomationNodeRule[] rules, ILogger logger, bool logMisses)
        {
            this.rules = rules;
            this.logger = logger;
            this.logMisses = logMisses;
        }

        public bool TestPath(IntPtr windowHandle) => FindElement(windowHandle) != null;

        public Uri GetUrlValue(IntPtr windowHandle) =>
            Uri.TryCreate(FindElement(windowHandle)?.Value, UriKind.Absolute, out Uri url) ? url : null;

        private AutomationElement FindElement(IntPtr windowHandle)
        {
            AutomationElement element = AutomationElement.FromHandle(windowHandle);
            foreach (AutomationNodeRule rule in rules)
                element = element?.FindFirstChild(rule.ControlType, rule.Name);
            if (element == null && logMisses)
                logger.LogInformation("No element on the automation path of window {WindowHandle}", windowHandle);
            return element;
        }
    }
}
