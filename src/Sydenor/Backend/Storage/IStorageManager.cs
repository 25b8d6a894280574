/*
 * Key-based string storage under a directory. It can load, save, delete one key or all keys, and
 * move a key to error. It can also pick a new integer key through a format function and list
 * sub-keys.
 */
using System;
using System.Collections.Generic;

namespace Sydenor.Backend.Storage
{
    public interface IStorageManager
    {
        string Dir { get; }

        string LoadString(string key);

        void SaveString(string key, string str);

        void MoveError(string key);

        void Delete(string key);

        void DeleteAll(string key);

        int FindNewKey(Func<int, string> format);

        IEnumerable<string> GetSubKeys(string key, bool searchLeaves = true);
    }
}
