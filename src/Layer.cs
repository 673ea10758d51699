/*
 * Applies a settings layer to a profile and takes it out again. Apply and Remove run under
 * ProfileLock, which claims the profile by creating a lock file that holds the process id. While
 * the lock is held, the YAML patch files and the agents notes file get the layer's block merged in
 * or stripped, plugin folders are rebuilt or deleted, and package.json is brought in line with the
 * plugin list. Each YAML merge stores the layer's patch text as a base copy under dataDir for the
 * next merge to read, and Remove deletes those copies last. Problems checks the same outcome
 * without writing, and every text write goes through WriteAtomic.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Octopus.Setup
{
    internal static class Layer
    {
        const string HomePatchName = "home/cordis.patch.yml";
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);   // no BOM — both files are YAML / JSON
        /// <summary>
        /// Written into a new package.json, and used as the starting bundle list when an existing
        /// profile names no bundles.
        /// </summary>
        static readonly string[] DefaultBundles = { "@deepseek-ai/dsh-base", "@deepseek-ai/dsh-web-app" };

        static string ReadOrNull(string path)
        {
            // Returns null for a missing file, and callers treat null as no content: merges start
            // from nothing and Remove skips the file.
            if (!File.Exists(path)) return null;
            // A leading byte-order mark is not part of the text.
            return File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF');
        }

        public static void WriteAtomic(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temporary file sits in the target's folder, so File.Replace and File.Move stay
            // on one volume, and a partial file left by an interrupted run is simply overwritten.
            var temp = path + ".octopus-partial";
            File.WriteAllText(temp, text, Utf8);
            // File.Replace needs an existing destination and File.Move fails on one, hence the
            // split; the null argument keeps no backup of the replaced file.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }

        /// <summary>
        /// For example, Base(d, "home.yml") gives d\base\home.yml.
        /// </summary>
        static string Base(string dataDir, string name) => Path.Combine(dataDir, "base", name);

        /// <summary>
        /// previousPlugins are the packages installed last time, so the ones this layer no longer
        /// lists can be deleted; warnings about replaced user rows are appended to notes.
        /// </summary>
        public static void Apply(LayerFiles layer, OctopusHome home, string dataDir, ICollection<string> previousPlugins,
            List<string> notes)
        {
            Directory.CreateDirectory(home.Profile);
            using (ProfileLock.Take(home.Profile))
            {
                // The home patch is optional for a layer, and only the profile patch carries key
                // rows, so the home merge gets an empty list.
                if (layer.Files.ContainsKey(HomePatchName))
                    ApplyYaml(home.HomePatch, layer.Text(HomePatchName), Base(dataDir, "home.yml"),
                        layer.Version, new List<KeyRow>(), dataDir, notes);
                else
                    RemoveHomeBlock(home, dataDir);          // a layer built without a home patch takes it out again

                var existing = ReadOrNull(home.Agents);
                WriteIfChanged(home.Agents, existing, PatchBlock.MergeMarkdown(existing, layer.Text("home/AGENTS.md"), layer.Version));

                ApplyYaml(home.ProfilePatch, layer.Text("profile/cordis.patch.yml"), Base(dataDir, "profile.yml"),
                    layer.Version, layer.KeyRows, dataDir, notes);

                foreach (var plugin in layer.Plugins)
                    PutPlugin(layer, plugin, home);
                // Compared by package name only. With previous {a, b} and layer plugins {b, c},
                // only a is dropped; a new version of b is handled by PutPlugin.
                var dropped = previousPlugins.Where(p => layer.Plugins.All(q => q.Package != p)).ToList();
                foreach (var package in dropped) DeleteDir(home.PluginDir(package));
                // Dropped packages are passed as well, so their dependency and bundle entries are
                // taken out.
                WritePackageJson(home, layer.Plugins.Select(p => p.Package).ToList(), dropped);
            }
        }

        static void ApplyYaml(string path, string theirs, string basePath, string version, IList<KeyRow> keyRows,
            string dataDir, List<string> notes)
        {
            // Null when the file does not exist yet, and then the merge starts from nothing.
            var ours = ReadOrNull(path);

            // A patch file without our block is someone's own. The rows ours would collide with are taken out of it, and the
            // file as it was is backed up first.
            if (ours != null && !PatchBlock.HasYamlBlock(ours))
            {
                var collisions = PatchBlock.Collisions(ours, theirs);
                // A foreign file with no collisions is merged as it is, without a backup or a
                // note.
                if (collisions.Count > 0)
                {
                    // The name is the parent folder's name, a dash, the file name and a UTC stamp
                    // to the second; for example, a file in a folder named profile gives
                    // profile-cordis.patch.yml.<stamp>. The true argument to File.Copy overwrites
                    // a backup made in the same second.
                    var backup = Path.Combine(dataDir, "backup",
                        Path.GetFileName(Path.GetDirectoryName(path)) + "-" +
                        Path.GetFileName(path) + "." + DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture));
                    Directory.CreateDirectory(Path.GetDirectoryName(backup));
                    File.Copy(path, backup, true);
                    ours = PatchBlock.WithoutRows(ours, collisions);
                    notes.Add(path + ": Octopus replaces your rows " + string.Join(", ", collisions) +
                        "; the file as it was is in " + backup);
                }
            }

            // Null on the first apply, before any base copy has been written.
            var baseText = File.Exists(basePath) ? File.ReadAllText(basePath, Encoding.UTF8) : null;
            var block = PatchBlock.MergeYaml(ours, theirs, baseText, version, keyRows, notes);
            WriteIfChanged(path, ours, block);
            WriteAtomic(basePath, theirs);      // the layer as it stands, so removal can take out what moved
        }

        /// <summary>
        /// Runs only when the layer has no home patch, so a block left by an earlier layer does not
        /// linger.
        /// </summary>
        static void RemoveHomeBlock(OctopusHome home, string dataDir)
        {
            var ours = ReadOrNull(home.HomePatch);
            if (ours != null && PatchBlock.HasYamlBlock(ours))     // a file this tool never wrote a block into isn't ours to touch
                WriteIfChanged(home.HomePatch, ours, PatchBlock.RemoveYaml(ours));
            var basePath = Base(dataDir, "home.yml");
            // Deleting the base means a later layer that does carry a home patch merges with no
            // base.
            if (File.Exists(basePath)) File.Delete(basePath);
        }

        static void WriteIfChanged(string path, string existing, string text)
        {
            // Line endings in the file on disk are normalised before comparing, so text that
            // differs only by CRLF is not rewritten; a missing file (null) is always written.
            if (existing != null && existing.Replace("\r\n", "\n") == text) return;
            WriteAtomic(path, text);
        }

        static void PutPlugin(LayerFiles layer, Plugin plugin, OctopusHome home)
        {
            var destination = home.PluginDir(plugin.Package);
            var files = layer.PluginFiles(plugin).ToList();
            // An unchanged folder is skipped, so applying the same layer again touches no plugin
            // files.
            if (Directory.Exists(destination) && Same(destination, files)) return;

            // Build the replacement next to the destination, move the old one aside, then swap, so the folder is never seen
            // holding half of a new version.
            var parent = Path.GetDirectoryName(destination);
            Directory.CreateDirectory(parent);
            var name = Path.GetFileName(destination);
            var next = Path.Combine(parent, "." + name + ".octopus-new");
            var previous = Path.Combine(parent, "." + name + ".octopus-old");
            // Clears leftovers from an interrupted run, because Directory.Move below fails if its
            // target name already exists.
            DeleteDir(next);
            DeleteDir(previous);
            foreach (var file in files)
            {
                // Layer keys use forward slashes, so lib/index.js becomes lib\index.js on Windows.
                var target = Path.Combine(next, file.Key.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllBytes(target, file.Value);
            }
            // The current folder is moved aside first because Directory.Move cannot move onto an
            // existing directory.
            if (Directory.Exists(destination)) Directory.Move(destination, previous);
            Directory.Move(next, destination);       // the folder under its own package name
            // The old version is deleted only after the new one is in place.
            DeleteDir(previous);
            Log.Info("plugin " + plugin.Package + " " + plugin.Version + " written to " + destination);
        }

        /// <summary>
        /// True only when the folder holds exactly the layer's file paths and every file's SHA-256
        /// matches its layer bytes.
        /// </summary>
        static bool Same(string dir, List<KeyValuePair<string, byte[]>> files)
        {
            var relative = Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(dir.Length + 1).Replace(Path.DirectorySeparatorChar, '/')).ToList();
            // Equal counts plus no on-disk path outside the layer's keys means the two sets match,
            // so an extra or missing file fails before any hashing.
            if (relative.Count != files.Count || relative.Except(files.Select(f => f.Key)).Any()) return false;
            return files.All(f => Hash.Sha256File(Path.Combine(dir, f.Key.Replace('/', Path.DirectorySeparatorChar))) == Hash.Sha256(f.Value));
        }

        /// <summary>
        /// A missing folder is a no-op, so callers need not check first.
        /// </summary>
        static void DeleteDir(string dir)
        {
            if (!Directory.Exists(dir)) return;
            foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                File.SetAttributes(file, FileAttributes.Normal);    // a read-only file can't be deleted
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// A missing file yields a new object with default bundles; invalid JSON becomes an
        /// InvalidDataException, which Problems reports as a line.
        /// </summary>
        static JsonObject ReadPackageJson(OctopusHome home)
        {
            var text = ReadOrNull(home.PackageJson);
            if (text == null)
            {
                var fresh = new JsonObject
                {
                    ["name"] = "octopus-profile-desktop",
                    ["private"] = true,
                    ["dependencies"] = new JsonObject()
                };
                fresh.Child("dsh").Child("profile")["bundles"] = DefaultBundles.Cast<object>().ToList();
                return fresh;
            }
            try { return Json.ParseObject(text); }
            catch (FormatException e) { throw new InvalidDataException(home.PackageJson + " is not valid JSON (" + e.Message + "): fix or remove it"); }
        }

        static void WritePackageJson(OctopusHome home, List<string> packages, List<string> dropped)
        {
            // The raw text is read separately so WriteIfChanged compares against exactly what is
            // on disk; for a file created here it is null, so the file is always written.
            var text = ReadOrNull(home.PackageJson);
            var root = ReadPackageJson(home);
            var deps = root.Child("dependencies");
            var profile = root.Child("dsh").Child("profile");
            var bundles = profile["bundles"] as List<object>;
            if (bundles == null)
            {
                // A profile that never listed bundles runs with the defaults. Taking it over with only our packages would
                // silently replace those, so they are what we start from; a profile that does name bundles is taken as it stands.
                bundles = DefaultBundles.Cast<object>().ToList();
                profile["bundles"] = bundles;
            }

            foreach (var package in dropped)
            {
                // A dependency is removed only if it points into file:./node_modules/, the form
                // this code writes, so a user's own entry under that name stays. The bundle entry
                // is removed either way.
                if (deps.Str(package)?.StartsWith("file:./node_modules/") == true) deps.Remove(package);
                bundles.RemoveAll(b => b as string == package);
            }
            foreach (var package in packages)
            {
                // For example, package x gets "file:./node_modules/x", replacing any version spec
                // already there.
                deps[package] = "file:./node_modules/" + package;
                // Bundles keep their existing order, and a new package is appended once.
                if (!bundles.Any(b => b as string == package)) bundles.Add(package);
            }
            WriteIfChanged(home.PackageJson, text, Json.Write(root));
        }

        /// <summary>
        /// Reverses Apply: strips the blocks, deletes the given plugin folders and their
        /// package.json entries, then drops the stored base copies.
        /// </summary>
        public static void Remove(OctopusHome home, string dataDir, ICollection<string> plugins)
        {
            // Without a profile folder there is nothing to lock; a using statement over null
            // disposes nothing.
            using (Directory.Exists(home.Profile) ? ProfileLock.Take(home.Profile) : null)
            {
                foreach (var path in new[] { home.HomePatch, home.ProfilePatch })
                {
                    var text = ReadOrNull(path);
                    if (text != null) WriteIfChanged(path, text, PatchBlock.RemoveYaml(text));
                }
                var agents = ReadOrNull(home.Agents);
                if (agents != null)
                {
                    var stripped = PatchBlock.RemoveMarkdown(agents);
                    if (stripped == null) File.Delete(home.Agents);     // nothing else was in it — the file is ours only
                    else WriteIfChanged(home.Agents, agents, stripped);
                }
                foreach (var package in plugins) DeleteDir(home.PluginDir(package));
                // Only an existing package.json is edited, because ReadPackageJson would otherwise
                // create a new one with defaults.
                if (File.Exists(home.PackageJson)) WritePackageJson(home, new List<string>(), plugins.ToList());
            }
            var bases = Path.Combine(dataDir, "base");
            if (Directory.Exists(bases)) Directory.Delete(bases, true);
        }

        // What a repair has to set right, as sentences: the block of each file, the directory of each plugin with what
        // the layer says is in it, and a package.json that loads each plugin.
        public static List<string> Problems(LayerFiles layer, OctopusHome home)
        {
            var problems = new List<string>();
            // The home patch is checked only when the layer carries one, as in Apply.
            if (layer.Files.ContainsKey(HomePatchName) && !PatchBlock.HasYamlBlock(ReadOrNull(home.HomePatch)))
                problems.Add(home.HomePatch + " has no Octopus block");
            if (!PatchBlock.HasYamlBlock(ReadOrNull(home.ProfilePatch))) problems.Add(home.ProfilePatch + " has no Octopus block");
            if (!PatchBlock.HasMarkdownBlock(ReadOrNull(home.Agents))) problems.Add(home.Agents + " has no Octopus block");
            foreach (var plugin in layer.Plugins)
            {
                var dir = home.PluginDir(plugin.Package);
                if (!Directory.Exists(dir) || !Same(dir, layer.PluginFiles(plugin).ToList()))
                    problems.Add(plugin.Package + " is missing or changed in " + dir);
            }
            // An invalid package.json becomes one problem line instead of aborting the check.
            try
            {
                var root = ReadPackageJson(home);
                var deps = root.Obj("dependencies");
                // A missing level at any step gives null, and each plugin is then reported as not
                // loaded.
                var bundles = root.Obj("dsh")?.Obj("profile")?["bundles"] as List<object>;
                foreach (var plugin in layer.Plugins)
                    if (deps?.Str(plugin.Package) == null || bundles == null || !bundles.Any(b => b as string == plugin.Package))
                        problems.Add(home.PackageJson + " does not load " + plugin.Package);
            }
            catch (InvalidDataException e) { problems.Add(e.Message); }
            return problems;
        }
    }

    /// <summary>
    /// The claim is the lock file inside the profile folder; Dispose deletes it, and Take waits for
    /// it.
    /// </summary>
    internal sealed class ProfileLock : IDisposable
    {
        readonly string path;
        ProfileLock(string path) { this.path = path; }

        public static ProfileLock Take(string profile)
        {
            var path = Path.Combine(profile, "lock");
            // With the 500 ms sleep below, this allows about 60 tries before giving up.
            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
            while (true)
            {
                try
                {
                    // FileMode.CreateNew fails when the file exists, so creating the file is the
                    // claim itself.
                    using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        // The pid is there for the next writer to tell a lock that is held from one left behind by a crashed run.
                        var written = Encoding.ASCII.GetBytes(System.Diagnostics.Process.GetCurrentProcess().Id + "\n");
                        file.Write(written, 0, written.Length);
                        file.Flush(true);
                    }
                    return new ProfileLock(path);
                }
                catch (IOException) when (File.Exists(path))
                {
                    // A stale lock is deleted and retried at once, with no sleep or deadline
                    // check. A failed delete is ignored, since another run may have just removed
                    // or retaken the file.
                    if (Stale(path)) { try { File.Delete(path); } catch (IOException) { } continue; }
                    if (DateTime.UtcNow > deadline)
                        throw new UserActionException("Octopus is changing its profile right now. Close it, then try again.");
                    System.Threading.Thread.Sleep(500);
                }
            }
        }

        static bool Stale(string path)
        {
            string text;
            try { text = File.ReadAllText(path).Trim(); }
            catch (IOException) { return false; }      // can't read it means someone is writing it right now
            // An empty or unparsable pid counts as held, so a lock file caught while it is being
            // written is not taken.
            if (!int.TryParse(text, out var pid) || pid <= 0) return false;
            try { using (var holder = System.Diagnostics.Process.GetProcessById(pid)) return holder.HasExited; }
            catch (ArgumentException) { return true; }
        }

        public void Dispose()
        {
            // An IOException on delete is swallowed so that disposing never throws out of the
            // using block.
            try { File.Delete(path); }
            catch (IOException) { }
        }
    }

    internal sealed class Row
    {
        public string Key;
        public List<string> Lines = new List<string>();
        /// <summary>
        /// Trailing spaces are trimmed and blank lines dropped; for example, lines "a: 1  ", "" and
        /// "b: 2" give "a: 1\nb: 2".
        /// </summary>
        public string Text => string.Join("\n", Lines.Select(l => l.TrimEnd()).Where(l => l.Length > 0));
    }

    internal sealed class KeyRow
    {
        public string Id;
        public string Under;
        public string After;
    }
}
