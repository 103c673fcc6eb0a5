/*
 * Holds one audit entry in a JSON-ready shape and converts it to and from the repository row type
 * AuditLogSave. PumpMembers copies every field from a stored row into this instance and returns
 * the same instance, so `new AuditLog().PumpMembers(row)` works as a one-line load. ToSave goes
 * the other way and builds a fresh row with the same seven values. The JsonProperty attributes
 * give the camel-case names used when the object is serialised.
 */
using Newtonsoft.Json;
using System;
using repo = StatiGen.Core.Models.Repository;

namespace StatiGen.Core.Models.Data
{
    public class AuditLog
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("userId")]
        public int UserId { get; set; }

        [JsonProperty("siteId")]
        public int SiteId { get; set; }

        /// <summary>
        /// Defaults to the UTC time this object is constructed; PumpMembers overwrites it with the
        /// stored value.
        /// </summary>
        [JsonProperty("created")]
        public DateTime Created { get; set; } = DateTime.UtcNow;

        [JsonProperty("action")]
        public string Action { get; set; } = string.Empty;

        [JsonProperty("actionId")]
        public string ActionId { get; set; } = string.Empty;

        [JsonProperty("message")]
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Updates the local instance from the source
        /// </summary>
        /// <param name="item"></param>
        public AuditLog PumpMembers(repo.AuditLogSave item)
        {
            Id = item.Id;
            UserId = item.UserId;
            SiteId = item.SiteId;
            Created = item.Created;
            Action = item.Action;
            ActionId = item.ActionId;
            Message = item.Message;

            return this;
        }

        /// <summary>
        /// Returns a new object for saving to the repository
        /// </summary>
        /// <returns></returns>
        public repo.AuditLogSave ToSave()
        {
            // A new row is built on each call, so later edits to this instance do not reach a row
            // that was returned earlier.
            return new repo.AuditLogSave()
            {
                Id = this.Id,
                UserId = this.UserId,
                SiteId = this.SiteId,
                Created = this.Created,
                Action = this.Action,
                ActionId = this.ActionId,
                Message = this.Message
            };
        }

    }
}
