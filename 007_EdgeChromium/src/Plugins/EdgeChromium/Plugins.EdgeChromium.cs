using ManicTime.Client.Plugins.EdgeChromium;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.Logging;
using Plugins.Common;
using System;
using UIAComWrapper;

namespace Plugins.EdgeChromium;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.PerWindow, CallOrder = 3)]
public class EdgeChromium92UrlRetreiver : IDocumentRetreiver
{
    private readonly ILoggerFactory factory;
    private IAutomationDocumentRetreiver documentRetreiver;
    private readonly ILogger<EdgeChromium92UrlRetreiver> logger;

    public EdgeChromium92UrlRetreiver(ILoggerFactory loggerFactory)
    {
        factory = loggerFactory;
        logger = loggerFactory.CreateLogger<EdgeChromium92UrlRetreiver>();
    }

    IAutomationDocumentRetreiver CreateEdgeChromiumAutomation(IntPtr handle)
    {
        EdgeChromiumAutomation edgeChromiumAutomation = new EdgeChromiumAutomation(factory);

        try
        {
            bool rulesPassed = edgeChromiumAutomation.TestRules(handle);

            logger.LogInformation("Rules passed:" + rulesPassed.ToString());
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Can not create Edge Chromium document object");
        }

        return edgeChromiumAutomation;
    }

    public DocumentInfo GetDocument(ApplicationInfo application)
    {
        if (!IsEdgeChromium(
            application.ProcessName,
            application.ProductMajorPart,
            application.WindowTitle))
        {
            return null;
        }

        if (documentRetreiver == null)
        {
            documentRetreiver = CreateEdgeChromiumAutomation(application.WindowHandle);
        }

        return documentRetreiver?.GetDocumentFromProcess(application.WindowHandle);
    }

    static bool IsEdgeChromium(string processName, int? productVersion, string mainWindowTitle)
    {
        return 
            EdgeChromiumHelper.IsEdgeChromium(processName) &&
            productVersion.HasValue &&
            productVersion.GetValueOrDefault() < 116;
    }

    public class EdgeChromiumAutomation : IAutomationDocumentRetreiver
    {
        private readonly AutomationPath mainPath;
        private readonly AutomationPath alternativePath;
        private readonly ILogger<EdgeChromiumAutomation> logger;

        public EdgeChromiumAutomation(ILoggerFactory loggerFactory)
        {
            logger = loggerFactory.CreateLogger<EdgeChromiumAutomation>();

            mainPath = new AutomationPath(
                new[] { new AutomationNodeRule(ControlType.Pane, null),
                    new AutomationNodeRule(ControlType.Pane, null), new AutomationNodeRule(ControlType.Pane, null), new AutomationNodeRule(ControlType.Pane, null), new AutomationNodeRule(ControlType.Pane, null), new AutomationNodeRule(ControlType.ToolBar, null),
                    new AutomationNodeRule(ControlType.Group, null), new AutomationNodeRule(ControlType.Edit, null) }, logger, true);

            alternativePath = new AutomationPath(
                new[] { new AutomationNodeRule(ControlType.Pane, null),
                    new AutomationNodeRule(ControlType.Pane, null), new AutomationNodeRule(ControlType.Pane, null), new AutomationNodeRule(ControlType.Pane, null), new AutomationNodeRule(ControlType.ToolBar, null), new AutomationNodeRule(ControlType.Group, null), new AutomationNodeRule(ControlType.Edit, null) }, logger, true);
        }

        public bool TestRules(IntPtr windowHandle)
        {
            return mainPath.TestPath(windowHandle);
        }

        public DocumentInfo GetDocumentFromProcess(IntPtr windowHandle)
        {
            Uri path = mainPath.GetUrlValue(windowHandle);
            if (path != null)
            {
                return new DocumentInfo
                {
                    DocumentGroupName = path.Host,
                    DocumentName = path.ToString(),
                    DocumentType = StringTable.GetString(23389)
                };
            }

            Uri uri = alternativePath.GetUrlValue(windowHandle);
            if (uri != null)
            {
                return new DocumentInfo
                {
                    DocumentGroupName = uri.Host,
                    DocumentName = uri.ToString(),
                    DocumentType = StringTable.GetString(23389)
                };
            }

            return null;
        }
    }
}
