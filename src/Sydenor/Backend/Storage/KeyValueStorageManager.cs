/*
 * Layers slash-separated hierarchical keys over a flat IKeyValueStorage. For each parent path, a
 * companion entry named parent + "_items" holds the space-separated names of its direct children.
 * SaveString registers a key in every ancestor's list, Delete removes it from its parent's list,
 * and GetSubKeys walks these lists. All work runs under one static lock, and each write ends with
 * Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Sydenor.Backend.Storage.KeyValueStorage;
using Caliburn.Micro;

namespace Sydenor.Backend.Storage
{
    public class KeyValueStorageManager : IStorageManager
    {
        private IKeyValueStorage keyStorage;

        public string Dir => null;

        public KeyValueStorageManager(IKeyValueStorage keyValueStorage = null)
        {
            if (keyValueStorage == null)
            {
                keyStorage = IoC.Get<IKeyValueStorage>();
            }
            else
            {
                keyStorage = keyValueStorage;
            }
        }

        /// <summary>
        /// Static, so it serializes calls across all instances; C# locks are reentrant, which lets
        /// DeleteAll call Delete and GetSubKeys recurse while already holding it.
        /// </summary>
        private static object keyLockObject = new object();

        public void Delete(string key)
        {
            lock (keyLockObject)
            {
                // For "a/b/c", the parent "a/b" has "c" dropped from its "a/b_items" list; a key
                // without a slash has no parent list to update.
                var array = key.Split('/');
                if (array.Length > 1)
                {
                    var skey = string.Join("/", array, 0, array.Length-1);
                    var keyList = new List<String>(GetSubKeys(skey, false));
                    keyList.Remove(array[array.Length-1]);
                    keyStorage.SetString(skey+"_items", string.Join(" ", keyList));
                }
                keyStorage.DeleteKey(key);
                keyStorage.DeleteKey(key+"_items");
                keyStorage.Save();
            }
        }

        public void DeleteAll(string key)
        {
            lock (keyLockObject)
            {
                // Copied to an array first because each recursive call rewrites _items lists;
                // every returned name is joined to key and deleted depth-first before key itself.
                string[] children = GetSubKeys(key).ToArray();
                foreach (var subkey in children)
                {
                    DeleteAll(String.Join("/", key, subkey));
                }
                Delete(key);
            }
        }

        /// <summary>
        /// Tries 1, 2, 3 and so on until format gives an absent key, then returns that number. With
        /// keys r/1 and r/2 present and format i =&gt; "r/" + i, the result is 3; the key is not
        /// reserved.
        /// </summary>
        public int FindNewKey(Func<int, string> format)
        {
            lock (keyLockObject)
            {
                var i = 0;
                string key = null;
                do
                {
                    i++;
                    key = format(i);
                } while (keyStorage.HasKey(key));

                return i;
            }
        }

        /// <summary>
        /// Returns bare names, not full paths. With searchLeaves, the names of deeper descendants
        /// follow the direct children; a key with no _items entry yields an empty sequence.
        /// </summary>
        public IEnumerable<string> GetSubKeys(string key, bool searchLeaves = true)
        {
            lock (keyLockObject)
            {
                if (keyStorage.HasKey(key+"_items"))
                {
                    var items = keyStorage.GetString(key+"_items").Split(' ');
                    var result = new List<String>(items);

                    if (searchLeaves)
                    {
                        foreach (var subkey in items)
                        {
                            result.AddRange(GetSubKeys(string.Join("/", key, subkey), searchLeaves));
                        }
                    }

                    return result;
                }
                return new string[0];
            }
        }

        public string LoadString(string key)
        {
            lock (keyLockObject)
            {
                if (keyStorage.HasKey(key))
                {
                    return keyStorage.GetString(key);
                }
                return null;
            }
        }

        public void MoveError(string key)
        {
            Delete(key);
        }

        public void SaveString(string key, string str)
        {
            lock (keyLockObject)
            {
                var array = key.Split('/');
                // Walks from the deepest parent up. For "a/b/c" it adds "c" to a/b_items and "b"
                // to a_items, skipping names already listed; the top segment is listed nowhere.
                for (var i=array.Length-1; i>0; i--)
                {
                    var skey = string.Join("/", array, 0, i);
                    var keyList = new List<String>(GetSubKeys(skey, false));
                    if (!keyList.Contains(array[i]))
                    {
                        keyList.Add(array[i]);
                        keyStorage.SetString(skey+"_items", string.Join(" ", keyList));
                    }
                }
                keyStorage.SetString(key, str);
                keyStorage.Save();
            }
        }
    }
}
