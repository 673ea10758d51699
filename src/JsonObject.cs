/*
 * Holds one JSON object as an ordered list of key and value pairs, so keys come back in the order
 * they were first set. Its typed getters return null or zero instead of throwing when a key is
 * missing or holds another type.
 */
namespace Octopus.Setup
{
    using System.Collections.Generic;
    using System.Linq;

    // A small JSON object that keeps its keys in the order they were set.
    internal sealed class JsonObject
    {
        /// <summary>
        /// A list instead of a dictionary keeps insertion order; each lookup scans the list.
        /// </summary>
        private readonly List<KeyValuePair<string, object>> items = new List<KeyValuePair<string, object>>();

        public IEnumerable<string> Keys => this.items.Select(i => i.Key);

        public object this[string key]
        {
            // A missing key yields the default pair, whose Value is null, so a missing key and a
            // null value read the same; Has tells them apart.
            get => this.items.FirstOrDefault(i => i.Key == key).Value;
            set
            {
                int at = this.items.FindIndex(i => i.Key == key);
                if (at >= 0)
                {
                    // Replacing keeps the key's first position, so setting an existing key does
                    // not reorder the output.
                    this.items[at] = new KeyValuePair<string, object>(key, value);
                }
                else
                {
                    this.items.Add(new KeyValuePair<string, object>(key, value));
                }
            }
        }

        public bool Has(string key)
        {
            return this.items.Any(i => i.Key == key);
        }

        public void Remove(string key)
        {
            this.items.RemoveAll(i => i.Key == key);
        }

        public IEnumerable<KeyValuePair<string, object>> Items => this.items;

        public string Str(string key)
        {
            return this[key] as string;
        }

        public JsonObject Obj(string key)
        {
            return this[key] as JsonObject;
        }

        /// <summary>
        /// Returns the existing object, or stores and returns a new empty one; a value under the
        /// key that is not an object is overwritten.
        /// </summary>
        public JsonObject Child(string key)
        {
            if (this[key] is JsonObject o)
            {
                return o;
            }

            JsonObject made = new JsonObject();
            this[key] = made;
            return made;
        }

        public long Long(string key)
        {
            // Only a double counts, and its fraction is cut off, so 3.9 gives 3; a missing key or
            // any other type gives 0.
            return this[key] is double d ? (long)d : 0;
        }
    }
}
