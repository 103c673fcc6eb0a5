/*
 * Describes one file action from a source to a destination, with the ids of the sites it applies
 * to. Action is meant to hold one of the two constants, "update" or "remove". The constructor
 * starts SiteIds with the given site, and callers can add more ids later.
 */
using System;
using System.Collections.Generic;

namespace StatiGen.Core.Models.Deployment
{
    public class ActionObject
    {

        public const string ActionUpdate = "update";
        public const string ActionRemove = "remove";

        public string Action { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public string Destination { get; set; } = string.Empty;
        public List<int> SiteIds { get; set; } = new List<int>();

        public ActionObject(string action, string source, string destination, int siteId)
        {
            Action = action;
            Source = source;
            Destination = destination;
            SiteIds.Add(siteId);
        }


    }
}
