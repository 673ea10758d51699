/*
 * The settings-and-plugins layer as it arrives: a zip with a manifest.json (version, domain,
 * plugins, key rows, the app versions it was checked with), the patch files for the home and the
 * profile, the agents notes, and each plugin's files under plugins/<package>/. OctopusHome says
 * where each of those goes in the person's home.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Octopus.Setup
{
    internal sealed class Plugin
    {
        public string Package;
        public string Version;
    }

    internal sealed class LayerFiles
    {
        const string ManifestName = "manifest.json";

        /// <summary>
        /// Every file in the zip by its path with forward slashes.
        /// </summary>
        public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public string Version;
        public string Domain;
        public List<Plugin> Plugins = new List<Plugin>();
        public List<KeyRow> KeyRows = new List<KeyRow>();
        public List<string> AppValidated = new List<string>();

        public static LayerFiles Open(string zip)
        {
            var layer = new LayerFiles();
            using (var archive = ZipFile.OpenRead(zip))
            {
                foreach (var entry in archive.Entries)
                {
                    var name = entry.FullName.Replace('\\', '/');
                    if (name.EndsWith("/")) continue;   // a folder
                    using (var stream = entry.Open())
                    using (var memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        layer.Files[name] = memory.ToArray();
                    }
                }
            }
            if (!layer.Files.ContainsKey(ManifestName)) throw new InvalidDataException(zip + " is not an Octopus layer: it has no " + ManifestName);
            JsonObject manifest;
            try { manifest = Json.ParseObject(layer.Text(ManifestName)); }
            catch (FormatException e) { throw new InvalidDataException(zip + ": its " + ManifestName + " is not valid JSON (" + e.Message + ")"); }
            layer.Version = manifest.Str("version") ?? throw new InvalidDataException(zip + ": its " + ManifestName + " has no version");
            layer.Domain = manifest.Str("domain") ?? throw new InvalidDataException(zip + ": its " + ManifestName + " has no domain");
            foreach (var p in Objects(manifest, "plugins"))
                layer.Plugins.Add(new Plugin
                {
                    Package = p.Str("package") ?? throw new InvalidDataException(zip + ": a plugin without a package name"),
                    Version = p.Str("version"),
                });
            foreach (var k in Objects(manifest, "keyRows"))
                layer.KeyRows.Add(new KeyRow { Id = k.Str("id"), Under = k.Str("under"), After = k.Str("after") });
            layer.AppValidated = ((manifest["appValidated"] as List<object>) ?? new List<object>()).OfType<string>().ToList();
            return layer;
        }

        static IEnumerable<JsonObject> Objects(JsonObject o, string key) =>
            ((o[key] as List<object>) ?? new List<object>()).OfType<JsonObject>();

        public string Text(string name)
        {
            if (!Files.TryGetValue(name, out var bytes)) throw new InvalidDataException("the layer " + Version + " has no " + name);
            return new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF');
        }

        /// <summary>
        /// The plugin's files with paths relative to its folder, such as lib/index.js.
        /// </summary>
        public IEnumerable<KeyValuePair<string, byte[]>> PluginFiles(Plugin plugin)
        {
            var prefix = "plugins/" + plugin.Package + "/";
            return Files.Where(f => f.Key.StartsWith(prefix, StringComparison.Ordinal))
                .Select(f => new KeyValuePair<string, byte[]>(f.Key.Substring(prefix.Length), f.Value));
        }
    }

    /// <summary>
    /// Octopus's home and the desktop profile in it, where the layer's files go.
    /// </summary>
    internal sealed class OctopusHome
    {
        public OctopusHome(string root)
        {
            Root = root;
        }

        public string Root { get; }
        public string Profile => Path.Combine(Root, "profiles", "desktop");
        public string HomePatch => Path.Combine(Root, "cordis.patch.yml");
        public string Agents => Path.Combine(Root, "AGENTS.md");
        public string ProfilePatch => Path.Combine(Profile, "cordis.patch.yml");
        public string PackageJson => Path.Combine(Profile, "package.json");

        /// <summary>
        /// node_modules/<package> beside package.json; a scoped name such as @scope/x is two folders.
        /// </summary>
        public string PluginDir(string package) =>
            Path.Combine(new[] { Profile, "node_modules" }.Concat(package.Split('/')).ToArray());
    }
}
