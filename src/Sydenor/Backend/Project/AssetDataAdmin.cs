/*
 * Wraps an ARAssetData together with its bundle path, an Index that identifies the entry in the
 * editor, a new-entry flag and a local thumbnail path. The Create overloads build entries from
 * (data, bundle path) pairs and give each its position as Index, while Copy renumbers an existing
 * list from 0.
 */
using System.Collections.Generic;
using System.Linq;
using Sydenor.Backend.AR.Model;

namespace Sydenor.Backend.Project
{
    public class AssetDataAdmin
    {
        public ARAssetData Data;
        public string BundlePath;
        public int Index;
        public bool IsNew;
        public string ThumbnailLocalPath;

        public static List<AssetDataAdmin> Create(IEnumerable<(ARAssetData, string)> assets)
        {
            return assets.Select(Create).ToList();
        }
        
        public static AssetDataAdmin Create((ARAssetData, string) t, int index)
        {
            return new AssetDataAdmin
            {
                Data = new ARAssetData(t.Item1), BundlePath = t.Item2, Index = index
            };
        }
        
        /// <summary>
        /// The copies share each original's Data object, and IsNew and ThumbnailLocalPath are left
        /// at their defaults.
        /// </summary>
        public static List<AssetDataAdmin> Copy(IEnumerable<AssetDataAdmin> original)
        {
            return original.Select((t, i) => new AssetDataAdmin{ Data = t.Data, BundlePath = t.BundlePath, Index = i }).ToList();
        }
    }
}
