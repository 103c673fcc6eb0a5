/*
 * Site view model that adds recent builds and deployments and is filled from a stored SiteSave row
 * by PumpMembers. PumpMembers parses three JSON-encoded columns: deployer options as a string
 * dictionary, and transformers and assets as string lists. It then copies the scalar columns onto
 * this instance and returns it so the call can be chained. The latest builds and deployments lists
 * are not touched here and keep whatever they held, starting empty.
 */
using Newtonsoft.Json;
using StatiGen.Core.Models.Data;

namespace StatiGen.Core.Models
{
    public class SiteDashboard : Site
    {
        [JsonProperty("latestBuilds")]
        public List<Build> LatestBuilds { get; set; } = new List<Build>();

        [JsonProperty("latestDeployments")]
        public List<Deploy> LatestDeployments { get; set; } = new List<Deploy>();

        public SiteDashboard PumpMembers(Repository.SiteSave siteSave)
        {
            // A column holding JSON null deserializes to null, so each parse is followed by a
            // fallback to an empty collection.
            var deployerOptions = JsonConvert.DeserializeObject<Dictionary<string, string>>(siteSave.DeployerOptions);
            if (deployerOptions == null)
            {
                deployerOptions = new Dictionary<string, string>();
            }
            var transformers = JsonConvert.DeserializeObject<List<string>>(siteSave.Transformers);
            if (transformers == null)
            {
                transformers = new List<string>();
            }
            var assets = JsonConvert.DeserializeObject<List<string>>(siteSave.Assets);
            if (assets == null)
            {
                assets = new List<string>();
            }

            Id = siteSave.Id;
            GroupId = siteSave.GroupId;
            Name = siteSave.Name;
            HostName = siteSave.HostName;
            AutoPublish = siteSave.AutoPublish;
            ContentRootNode = siteSave.ContentRootNode;
            Builder = siteSave.Builder;
            Deployer = siteSave.Deployer;
            DeployerOptions = deployerOptions;
            Transformers = transformers;
            Assets = assets;
            LastPublishedDate = siteSave.LastPublishedDate;
            LastPublishedTimeTaken = siteSave.LastPublishedTimeTaken;
            DeployBlocked = siteSave.DeployBlocked;
            DeployBlockedReason = siteSave.DeployBlockedReason;
            return this;
        }

    }
}
