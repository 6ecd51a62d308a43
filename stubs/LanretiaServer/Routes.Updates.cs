// Stand-in for the product's web service: the plug-in update check and the installer download.
// The latest version is the one given at start (--version).
using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace LanretiaServer
{
    public sealed class UpdateRoutes : IRouteArea
    {
        public void Register(Server server)
        {
            server.Map("POST", "/plugin/check-version", (req, res) =>
            {
                var current = (string)req.Json()["current_version"] ?? "0.0.0";
                var latest = server.LatestPluginVersion;
                var newer = Version.TryParse(latest, out var l) && Version.TryParse(current, out var c) && l > c;
                res.Json(200, new JObject
                {
                    ["status"] = newer ? "update_available" : "up_to_date",
                    ["message"] = newer ? "Version " + latest + " is available." : "You have the latest version.",
                    ["current_version"] = current,
                    ["latest_version"] = latest,
                    ["min_supported_version"] = current,
                    ["download_url"] = req.BaseUrl + "/plugin/download/" + latest,
                    ["changelog"] = new JArray("Lanretia " + latest),
                    ["release_date"] = DateTime.UtcNow.ToString("yyyy-MM-dd"),
                    ["is_critical"] = false,
                });
            });

            // The installer: a file that names its version, large enough to report progress in steps.
            server.Map("GET", "/plugin/download/{version}", (req, res) =>
            {
                var line = Encoding.ASCII.GetBytes("Lanretia installer " + req.RouteValues["version"] + "\n");
                var body = new byte[line.Length * 8192];
                for (int i = 0; i < 8192; i++) Buffer.BlockCopy(line, 0, body, i * line.Length, line.Length);
                res.Bytes(200, "application/octet-stream", body);
            });
        }
    }
}
