/*
 * Adds a custom-title plugin that registers one jump-list retriever and one custom-title retriever
 * for dependency injection, then receives both back through the plugin's constructor. While the
 * plugin lives, the jump-list retriever is switched on or off from the global app settings. At
 * construction, a rules file left in the data directory is moved to the path the title retriever
 * reports. If no rules file is there afterwards, one holding Resource.EnterTitle is written. File
 * errors are logged, not thrown, so plugin start-up continues.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle
{
    [Plugin]
    public class CustomTitlePlugin : IDisposable
    {
        private readonly CustomTitleRetreiver customTitleRetreiver;
        private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
        private readonly IDisposable globalAppSettingsSubscription;


        public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever,
            CustomTitleRetreiver customTitleRetreiver)
        {
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            this.customTitleRetreiver = customTitleRetreiver;

            // The snapshot is applied right away so the retriever's enabled flag is set before any
            // change arrives; the subscription then re-applies later settings, and the same
            // snapshot supplies the data directory.
            var snapshot = appSettings.GetSnapshot();
            UpdateSettings(snapshot);
            globalAppSettingsSubscription = appSettings.SafeSubscribe(UpdateSettings);

            var backUpFilePath = Path.Combine(snapshot.DataDir(), AppCustomTiltePathConstanst.RulesFileName);
            var originFilePath = customTitleRetreiver.GetLocalRulesFilePath();

            MoveCustomTitleRulesFileToCurrentLocation(backUpFilePath, originFilePath);
   
            CreateEmptyCustomTitleRulesFile(originFilePath);
        }

        /// <summary>
        /// A missing or null setting counts as disabled, so the retriever stays off until the key
        /// is set to true.
        /// </summary>
        private void UpdateSettings(IGlobalAppSettingsSnapshot globalSettings)
        {
            var jumpListEnabled = globalSettings.Get<bool?>(AppJumpListSettingsKeys.JumpListEnabledKey);
            jumpListRecentFileRetriever.SetIsEnabled(jumpListEnabled ?? false);
        }

        /// <summary>
        /// Moves a rules file that already exists in the data directory to the local path without
        /// overwriting real rules. The backup is deleted if it only holds the default text, and it
        /// replaces the local file only when that file is missing or holds the default text. If
        /// both files hold other text, both stay unchanged.
        /// </summary>
        private void MoveCustomTitleRulesFileToCurrentLocation(string backUpFilePath, string originFilePath)
        {
            try
            {
                if (File.Exists(backUpFilePath) == false)
                    return;

                if (File.ReadAllText(backUpFilePath) == Resource.EnterTitle)
                {
                    File.Delete(backUpFilePath);
                    return;
                }

                if(File.Exists(originFilePath) == false)
                {
                    EnsureDirectoryExists(originFilePath);
                    File.Move(backUpFilePath, originFilePath);
                    return;
                }

                if (File.ReadAllText(originFilePath) == Resource.EnterTitle)
                {
                    File.Delete(originFilePath);
                    File.Move(backUpFilePath, originFilePath);
                    return;
                }
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
            }
        }

        /// <summary>
        /// Runs after the move, so it writes the default text only when neither the move nor an
        /// earlier run left a file there.
        /// </summary>
        private void CreateEmptyCustomTitleRulesFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath) == false)
                {
                    EnsureDirectoryExists(filePath);
                    File.WriteAllText(filePath, Resource.EnterTitle);
                    ApplicationLog.WriteInfo("Created custom title rules file {0}", filePath);
                }
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
            }
        }

        private static void EnsureDirectoryExists(string filePath)
        {
            var directory = Path.GetDirectoryName(filePath);
            if (directory != null && Directory.Exists(directory) == false)
                Directory.CreateDirectory(directory);
        }

        /// <summary>
        /// Ending the subscription stops further settings callbacks into the retriever.
        /// </summary>
        public void Dispose()
        {
            globalAppSettingsSubscription.Dispose();
            customTitleRetreiver.Dispose();
        }
    }

    public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext pluginContext;

        public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
        {
            this.pluginContext = pluginContext;
        }
        public void ConfigureServices(IServiceCollection services)
        {
            var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
            // The jump-list retriever built here is passed into the title retriever and also
            // registered below, so the plugin switches the same instance the title retriever uses.
            var customTitleRetriever = new CustomTitleRetreiver(pluginContext.AssemblyDir, pluginContext.ContentDir, jumpListRecentFileRetriever);

            services.AddSingleton<JumpListRecentFileRetriever>(jumpListRecentFileRetriever);
            services.AddSingleton<CustomTitleRetreiver>(customTitleRetriever);
            // One title-retriever object is registered under both its own type and
            // IDocumentRetreiver, so the plugin and document consumers share it.
            services.AddSingleton<IDocumentRetreiver>(customTitleRetriever);
        }
    }
}
