/*
 * Defines the plugin entry point the host constructs; its constructor publishes the instance
 * through the static Instance property that the API service reads. It owns one lazily created JSON
 * snapshot store rooted in a snapshots folder under the plugin path. It also serves the
 * configuration page's HTML and script and a PNG thumbnail from embedded resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Emby.Temporal.Plugin.Configuration;
using Emby.Temporal.Plugin.Snapshots;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Drawing;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;

namespace Emby.Temporal.Plugin
{
    public class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages, IHasThumbImage
    {
        public const string StaticPluginName = "Temporal";
        private static readonly Guid PluginGuid = new Guid("a4aa178a-05e8-4606-8024-6b5ad4d88b3e");

        private readonly ILogger _logger;
        private readonly Lazy<ISnapshotStore> _snapshotStore;

        public static Plugin Instance { get; private set; } = null;

        public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer, IJsonSerializer jsonSerializer, ILogManager logManager)
            : base(applicationPaths, xmlSerializer)
        {
            // Until the host runs this constructor, Plugin.Instance is null for any code that
            // reads it.
            Instance = this;
            _logger = logManager.GetLogger(StaticPluginName);
            // Lazy defers creating the directory and the store until first access, and its default
            // thread-safe mode builds only one store.
            _snapshotStore = new Lazy<ISnapshotStore>(
                () => new JsonSnapshotStore(SnapshotStoreDirectory, jsonSerializer));
        }

        /// <summary>
        /// The single snapshot store for the whole plugin, created lazily on
        /// first use and shared by every caller.
        /// </summary>
        public ISnapshotStore SnapshotStore => _snapshotStore.Value;

        public override string Name => StaticPluginName;

        public override string Description =>
            "Replaces the \"Date Added\" value Emby records for library items with a value derived from the item's own metadata, on a per-library, configurable basis.";

        public override Guid Id => PluginGuid;

        public string SnapshotStoreDirectory
        {
            get
            {
                var dir = Path.Combine(ApplicationPaths.PluginsPath, StaticPluginName, "snapshots");
                // Runs on every read; CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public IEnumerable<PluginPageInfo> GetPages()
        {
            yield return new PluginPageInfo
            {
                Name = StaticPluginName,
                DisplayName = StaticPluginName,
                EmbeddedResourcePath = GetType().Namespace + ".web.configPage.html",
                IsMainConfigPage = true,
                EnableInMainMenu = true,
                MenuSection = "server",
                MenuIcon = "schedule"
            };

            // The script page is registered under its own name alongside the main HTML page.
            yield return new PluginPageInfo
            {
                Name = "Temporaljs",
                EmbeddedResourcePath = GetType().Namespace + ".web.configPage.js"
            };
        }

        public ImageFormat ThumbImageFormat => ImageFormat.Png;

        public Stream GetThumbImage()
        {
            // GetManifestResourceStream returns null when no resource has that name.
            return GetType().Assembly.GetManifestResourceStream(GetType().Namespace + ".web.icon.png");
        }
    }
}
