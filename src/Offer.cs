/*
 * Compares what is installed with what the feed's channel offers, and works out how many bytes an
 * update still has to fetch given what is already staged.
 */
namespace Octopus.Setup
{
    using System;

    internal sealed class Offer
    {
        public Channel Channel;
        public AppInstall Installed;
        public bool AppNewer;
        public bool LayerNewer;

        public bool Any => this.AppNewer || this.LayerNewer;

        public static Offer Of(Channel channel, Options options, State state)
        {
            // When the app is skipped it is not looked up at all, so Installed stays null and
            // AppNewer is false.
            bool skip = options.SkipApp || state.SkipApp;
            AppInstall installed = skip ? null : App.Find();
            // No installed app counts as older than any offered version. A missing layer version
            // is compared as 0, so any offered layer above 0 is newer.
            return new Offer
            {
                Channel = channel,
                Installed = installed,
                AppNewer = !skip && (installed == null || SemVer.Compare(installed.Version, channel.App.Version) < 0),
                LayerNewer = Versions.Compare(channel.Layer.Version, state.Layer ?? "0") > 0,
            };
        }

        // What an update still has to download: nothing for the offered files that are already staged.
        public long Missing(string dataDir, Staged staged)
        {
            // For example, a 30 MB app already staged with the same version and hash adds 0, while
            // a 10 MB layer not yet staged adds 10 MB, for 10 MB in all.
            long app = this.AppNewer && !Staged.Holds(dataDir, staged?.App, this.Channel.App.Version, this.Channel.App.Sha256)
                ? this.Channel.App.Size
                : 0;
            long layer = this.LayerNewer && !Staged.Holds(dataDir, staged?.Layer, this.Channel.Layer.Version, this.Channel.Layer.Sha256)
                ? this.Channel.Layer.Size
                : 0;
            return app + layer;
        }
    }
}
