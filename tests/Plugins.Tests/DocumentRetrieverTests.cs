/*
 * Tests two document retrievers. The Inventor retriever comes from a plugin host's registered
 * services. The Edge retriever is built directly with a logger whose messages are collected in a
 * list, so the test can see whether its rules check ran.
 */
using Host;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Plugins.AutoDeskInventor;
using Plugins.EdgeChromium;

namespace Plugins.Tests;

public class DocumentRetrieverTests
{
    [Theory]
    [InlineData("inventor")]
    [InlineData("notepad")]
    public void InventorRetrieverGivesNoDocumentForAnotherProcess(string processName)
    {
        using var host = new PluginHost(TestData.NewFolder());
        // The Inventor retriever is taken from every retriever the host registers.
        var retriever = host.Services.GetServices<IDocumentRetreiver>().OfType<InventorRetriever>().Single();

        // Both process names give null for a part-file title, "inventor" included.
        Assert.Null(retriever.GetDocument(new ApplicationInfo { ProcessName = processName, WindowTitle = "part.ipt" }));
    }

    /// <summary>
    /// Only "MSEdge" at version 115 logs the rules line: the name matches regardless of case and
    /// the version is below 116. Version 116, a missing version or another process skip it. The
    /// document is null every time, since the UI Automation stub gives no element.
    /// </summary>
    [Theory]
    [InlineData("MSEdge", 115, true)]
    [InlineData("msedge", 116, false)]
    [InlineData("msedge", null, false)]
    [InlineData("chrome", 115, false)]
    public void EdgeRetrieverAsksUiAutomationOnlyForTheBrowserBelowVersion116(string processName, int? version, bool asked)
    {
        var messages = new List<string>();
        using var loggerFactory = LoggerFactory.Create(logging => logging.AddProvider(new ListLoggerProvider(messages)));
        var retriever = new EdgeChromium92UrlRetreiver(loggerFactory);

        var document = retriever.GetDocument(new ApplicationInfo { ProcessName = processName, ProductMajorPart = version, WindowHandle = 7 });

        Assert.Null(document);
        Assert.Equal(asked, messages.Contains("Rules passed:False"));
    }

    /// <summary>
    /// One object is both provider and logger, so every category writes into the same list.
    /// </summary>
    private sealed class ListLoggerProvider(List<string> messages) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) =>
            messages.Add(formatter(state, exception));

        public void Dispose()
        {
        }
    }
}
