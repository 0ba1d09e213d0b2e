using System.IO;
using System.Linq;
using BepInEx;

namespace DordaTor.Shared
{
    internal static class LegacyConfig
    {
        /// <summary>When the plugin has no config file yet, moves one left under the older file name into its place
        /// and reloads it, so earlier settings carry over.</summary>
        internal static void Adopt(BaseUnityPlugin plugin)
        {
            try
            {
                var ours = plugin.Config.ConfigFilePath;
                var dir = Path.GetDirectoryName(ours);
                // An existing config file is never replaced.
                if (File.Exists(ours) || dir is null || !Directory.Exists(dir)) return;

                var file = Path.GetFileName(ours);
                if (!file.StartsWith("dordator")) return;
                // For example, "dordator.walkie.cfg" looks for "com.*.crack.walkie.cfg", and the
                // first match is moved into place.
                var legacy = "crack" + file.Substring("dordator".Length);

                var old = Directory.GetFiles(dir, "com.*." + legacy).FirstOrDefault();
                if (old is null) return;

                File.Move(old, ours);
                plugin.Config.Reload();
            }
            catch (IOException) { }
        }
    }
}
