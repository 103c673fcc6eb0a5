/*
 * Holds one user group's permissions: two global flags plus per-group and per-site permission maps
 * keyed by string. In the repository row, the two maps are stored as JSON text. PumpMembers parses
 * that text back into dictionaries, and ToSave serialises them again. Each map uses
 * SiteGroupPermission or SitePermission as its value type. Active is not copied by either method.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using repo = StatiGen.Core.Models.Repository;

namespace StatiGen.Core.Models.Data
{
    public class Permissions
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("created")]
        public DateTime Created { get; set; } = DateTime.UtcNow;
        [JsonProperty("active")]
        public bool Active { get; set; }
        [JsonProperty("userGroupId")]
        public int UserGroupId { get; set; }
        [JsonProperty("managePermissions")]
        public bool ManagePermissions { get; set; }
        [JsonProperty("createSiteGroup")]
        public bool CreateSiteGroup { get; set; }
        /// <summary>
        /// Groups and Sites start as empty dictionaries, so code can read them before PumpMembers
        /// runs.
        /// </summary>
        [JsonProperty("groups")]
        public Dictionary<string, SiteGroupPermission> Groups { get; set; } = new Dictionary<string, SiteGroupPermission>();
        [JsonProperty("sites")]
        public Dictionary<string, SitePermission> Sites { get; set; } = new Dictionary<string, SitePermission>();

        /// <summary>
        /// Updates the local instance from the source
        /// </summary>
        /// <param name="permissionSave"></param>
        public Permissions PumpMembers(repo.PermissionsSave permissionSave)
        {
            // The empty string default on PermissionsSave, or the stored text "null", deserialises
            // to null; it is replaced with an empty dictionary so Groups is never null afterwards.
            var groups = JsonConvert.DeserializeObject<Dictionary<string, SiteGroupPermission>>(permissionSave.Groups);
            if (groups == null)
            {
                groups = new Dictionary<string, SiteGroupPermission>();
            }

            // The same fallback applies to Sites, so for example a stored "" becomes an empty
            // dictionary rather than null.
            var sites = JsonConvert.DeserializeObject<Dictionary<string, SitePermission>>(permissionSave.Sites);
            if (sites == null)
            {
                sites = new Dictionary<string, SitePermission>();
            }

            Id = permissionSave.Id;
            Created = permissionSave.Created;
            UserGroupId = permissionSave.UserGroupId;
            ManagePermissions = permissionSave.ManagePermissions;
            CreateSiteGroup = permissionSave.CreateSiteGroup;
            Groups = groups;
            Sites = sites;

            return this;
        }

        /// <summary>
        /// Returns a new object for saving to the repository
        /// </summary>
        /// <returns></returns>
        public repo.PermissionsSave ToSave()
        {
            // Both maps go back out as JSON text; an empty Groups map saves as "{}", which
            // PumpMembers reads back as an empty dictionary.
            return new repo.PermissionsSave()
            {
                Id = this.Id,
                Created = this.Created,
                CreateSiteGroup = this.CreateSiteGroup,
                ManagePermissions = this.ManagePermissions,
                UserGroupId = this.UserGroupId,
                Groups = JsonConvert.SerializeObject(this.Groups),
                Sites = JsonConvert.SerializeObject(this.Sites)
            };
        }
    }
}
