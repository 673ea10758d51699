/*
 * Records which downloaded update files sit in the staged folder under the data folder, so that
 * prepare and apply agree on them. Prepare downloads into Dir, then Save writes staged.json, which
 * describes each file by version, name, hash and size. Apply later calls Load, uses Holds for a
 * quick match against the feed, and calls Verified for a full hash check before any file is used.
 * Load returns null for any record it cannot use, and callers take that as nothing prepared. Clear
 * removes both the record and the folder, and RemoveOthers prunes files the record no longer
 * names.
 */
namespace Octopus.Setup
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// One staged file: Version, Sha256 and Size are copied from the feed entry it was downloaded
    /// for, and Name is the bare file name inside the staged folder.
    /// </summary>
    internal sealed class StagedFile
    {
        public string Version;
        public string Name;
        public string Sha256;
        public long Size;
        public string Signer;

        public JsonObject ToJson()
        {
            JsonObject o = new JsonObject();
            o["version"] = this.Version;
            o["name"] = this.Name;
            o["sha256"] = this.Sha256;
            o["size"] = this.Size;
            // Signer is written only when it is set, so a layer record, which never gets one, has
            // no signer key at all.
            if (this.Signer != null)
            {
                o["signer"] = this.Signer;
            }

            return o;
        }

        public static StagedFile From(JsonObject o)
        {
            // A missing object gives null. Missing string keys give null, and a missing or
            // non-number size gives 0, so such a record never matches a real file in Holds or
            // Verified.
            return o == null
                ? null
                : new StagedFile
                {
                    Version = o.Str("version"),
                    Name = o.Str("name"),
                    Sha256 = o.Str("sha256"),
                    Size = o.Long("size"),
                    Signer = o.Str("signer"),
                };
        }
    }

    /// <summary>
    /// The record of one finished prepare, saved as staged.json beside the staged folder it
    /// describes.
    /// </summary>
    internal sealed class Staged
    {
        public string Feed;
        public string PreparedAt;
        public StagedFile App;
        public StagedFile Layer;

        public static string Dir(string dataDir)
        {
            return Path.Combine(dataDir, "staged");
        }

        private static string PathIn(string dataDir)
        {
            return Path.Combine(dataDir, "staged.json");
        }

        public static string PathOf(string dataDir, StagedFile file)
        {
            return Path.Combine(Staged.Dir(dataDir), file.Name);
        }

        public static Staged Load(string dataDir)
        {
            string path = PathIn(dataDir);
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                JsonObject o = Json.ParseObject(File.ReadAllText(path, Encoding.UTF8));
                // Numbers come back from the parser as doubles, so the saved 1 is read as 1.0. A
                // missing schema or a different one makes the record unusable instead of misread.
                if (!(o["schema"] is double d) || (int)d != 1)
                {
                    return null;   // an older or newer prepare: prepare again
                }

                Staged s = new Staged
                {
                    Feed = o.Str("feed"),
                    PreparedAt = o.Str("preparedAt"),
                    App = StagedFile.From(o.Obj("app")),
                    Layer = StagedFile.From(o.Obj("layer")),
                };

                // the name is joined onto the folder path in PathOf, so it may not climb out of it
                foreach (StagedFile f in new[] { s.App, s.Layer })
                {
                    // GetFileName strips any folder part, so a name like sub\a.zip gives a.zip,
                    // differs from the stored name, and rejects the whole record.
                    if (f != null && (string.IsNullOrEmpty(f.Name) || f.Name != Path.GetFileName(f.Name)))
                    {
                        return null;
                    }
                }

                return s;
            }
            catch (Exception e) when (e is FormatException || e is IOException || e is InvalidCastException)
            {
                // An unreadable or malformed record counts as nothing prepared; any other
                // exception reaches the caller.
                return null;
            }
        }

        public void Save(string dataDir)
        {
            JsonObject o = new JsonObject();
            o["schema"] = 1;
            o["feed"] = this.Feed;
            o["preparedAt"] = this.PreparedAt;
            o["app"] = this.App?.ToJson();
            o["layer"] = this.Layer?.ToJson();
            // A part that is null is still written as a key with a null value, and From turns it
            // back into null.
            Octopus.Setup.Layer.WriteAtomic(Staged.PathIn(dataDir), Json.Write(o));
        }

        public static void Clear(string dataDir)
        {
            // Failures are only logged, so clearing never turns an apply or prepare that has
            // already done its work into a failure.
            try
            {
                // The record goes first, so if deleting the folder then fails, Load no longer
                // finds a record that names the leftover files.
                if (File.Exists(Staged.PathIn(dataDir)))
                {
                    File.Delete(Staged.PathIn(dataDir));
                }

                if (Directory.Exists(Staged.Dir(dataDir)))
                {
                    Directory.Delete(Staged.Dir(dataDir), true);
                }
            }
            catch (IOException e)
            {
                Log.Warn("the prepared update stays in " + Staged.Dir(dataDir) + ": " + e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                Log.Warn("the prepared update stays in " + Staged.Dir(dataDir) + ": " + e.Message);
            }
        }

        // removes every staged file that is neither kept nor still being downloaded
        public void RemoveOthers(string dataDir)
        {
            // With neither App nor Layer set, the keep list is empty and every finished file in
            // the folder is deleted.
            List<string> keep = new[] { this.App?.Name, this.Layer?.Name }
                .Where(n => n != null)
                .ToList();
            foreach (string path in Directory.GetFiles(Staged.Dir(dataDir)))
            {
                string name = Path.GetFileName(path);
                // Names are compared ignoring case, the way Windows treats file names.
                if (keep.Contains(name, StringComparer.OrdinalIgnoreCase) || name.EndsWith(".partial"))
                {
                    continue;
                }

                try
                {
                    // A file that cannot be deleted is left in place and does not stop the loop.
                    File.Delete(path);
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// A cheap match used to count what is still missing: it compares the record with the
        /// feed's version and hash, and the file's length with the recorded size, without hashing
        /// the file.
        /// </summary>
        public static bool Holds(string dataDir, StagedFile file, string version, string sha256)
        {
            if (file == null || file.Version != version || file.Sha256 != sha256)
            {
                return false;
            }

            string path = Staged.PathOf(dataDir, file);
            // For example, a record of 52,428,800 bytes whose file was cut off at 40 MB gives
            // false, so that file is counted as missing again.
            return File.Exists(path) && new FileInfo(path).Length == file.Size;
        }

        // the file is checked here before anything inside it is used
        public static string Verified(string dataDir, StagedFile file)
        {
            string path = Staged.PathOf(dataDir, file);
            // Unlike Holds, this reads and hashes the whole file. A missing file, a wrong length
            // or a different hash clears both the record and the folder, so the next prepare
            // starts afresh.
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size || Hash.Sha256File(path) != file.Sha256)
            {
                Staged.Clear(dataDir);
                throw new InvalidDataException(
                    "the downloaded update did not pass its check, so nothing was changed; it is downloaded again");
            }

            return path;
        }
    }
}
