// Stand-in for the remote services the program calls, written from the program's calls in src/: the 3D asset catalogue
// on the app CDN that ARAssetsManager loads (cdn/ar/ugc_models_prod: gzip JSON list of ARAssetData, snake_case, as ARDao
// reads it), its model files (asset_url, resolved against CdnUrl) and gallery icons (icon_url). The art is missing, so
// model files are blank placeholders and icons are 1x1 PNGs. Written at start when absent.
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sydenor.Server
{
    public static class AssetCatalogue
    {
        public const string ListPath = "ar/ugc_models_prod";

        // 1x1 grey PNG
        private const string IconPng =
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGNoaGgAAAMEAYFL09IQAAAAAElFTkSuQmCC";

        // name, tags, model file, auto side flip, admin only
        private static readonly (string Name, string[] Tags, string File, bool SideFlip, bool AdminOnly)[] Assets =
        {
            ("Arrow sign", new[] { "sign" }, "sign_arrow", true, false),
            ("Pine tree", new[] { "deco" }, "tree_pine", false, false),
            ("Crowd cheer", new[] { "sound", "fans" }, "sound_cheer", false, false),
            ("In-ride message", new[] { "in-ride message" }, "in_ride_message", false, false),
            ("Km pillar", new[] { "km pillar", "distance marker" }, "km_pillar", true, true),
            ("Wall mask", new[] { "mask object" }, "mask_wall", false, false),
        };

        public static void CreateDefault(ServerState state)
        {
            var list = Path.Combine(state.CdnDir, ListPath);
            if (File.Exists(list))
            {
                return;
            }

            Directory.CreateDirectory(Path.Combine(state.CdnDir, "ar", "models"));
            Directory.CreateDirectory(Path.Combine(state.CdnDir, "ar", "icons"));
            var items = new JsonArray();
            foreach (var asset in Assets)
            {
                var model = "ar/models/" + asset.File;
                var icon = "ar/icons/" + asset.File + ".png";
                File.WriteAllBytes(Path.Combine(state.CdnDir, model), System.Text.Encoding.ASCII.GetBytes("placeholder model: the art is missing\n"));
                File.WriteAllBytes(Path.Combine(state.CdnDir, icon), System.Convert.FromBase64String(IconPng));
                items.Add(new JsonObject
                {
                    ["name"] = asset.Name,
                    ["tags"] = new JsonArray(System.Array.ConvertAll(asset.Tags, t => (JsonNode)t)),
                    ["asset_url"] = model,
                    ["icon_url"] = $"http://127.0.0.1:{state.Port}/cdn/{icon}",
                    ["rotation"] = Vector(0, 0, 0),
                    ["scale"] = Vector(1, 1, 1),
                    ["auto_side_flip"] = asset.SideFlip,
                    ["length"] = 0,
                    ["width"] = 0,
                    ["length_spacing"] = 0,
                    ["admin_only"] = asset.AdminOnly
                });
            }

            using var file = File.Create(list);
            using var gzip = new GZipStream(file, CompressionMode.Compress);
            JsonSerializer.Serialize(gzip, items, new JsonSerializerOptions { WriteIndented = true });
        }

        private static JsonObject Vector(float x, float y, float z) => new JsonObject { ["x"] = x, ["y"] = y, ["z"] = z };
    }
}
