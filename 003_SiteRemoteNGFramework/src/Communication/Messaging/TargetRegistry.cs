/*
 * Maps target names to TargetInfo entries and resolves lookups, with an optional default target
 * chosen by name at construction.
 */
using System;
using System.Collections.Generic;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
    public sealed class TargetRegistry : ITargetRegistry
    {
        private readonly Dictionary<string, TargetInfo> targets = new Dictionary<string, TargetInfo>(20);
        private string defaultTargetName;
        /// <summary>
        /// Set by Register only when a handler's target equals the default name. With the
        /// parameterless constructor it stays null.
        /// </summary>
        private TargetInfo defaultTargetInfo;

        public TargetRegistry()
        {
            // Default behavior. Nothing specific.
        }

        public TargetRegistry(string defaultTargetName)
        {
            this.defaultTargetName = defaultTargetName;
        }

        public bool TryGet(string targetName, out TargetInfo info)
        {
            Microsoft.Requires.NotNullOrEmpty(targetName, "targetName");

            info = null;

            if (defaultTargetInfo != null && targets.Count == 1)
            {
                // Some services always wants their default target regardless of what target the requester sent.
                info = defaultTargetInfo;
            }
            else if (!targets.TryGetValue(targetName, out info) && defaultTargetInfo != null)
            {
                // An unknown name falls back to the default. With no default, TryGet returns false
                // and info stays null.
                info = defaultTargetInfo;
            }

            return info != null;
        }

        public void Register(ITarget handler, Func<string, object> deserializer, int maxConcurrency)
        {
            TargetInfo info = new TargetInfo(handler, deserializer, maxConcurrency);
            // Dictionary.Add throws on a duplicate target name, so each target can be registered
            // only once. Names are compared case-sensitively.
            targets.Add(handler.Target, info);

            if (!string.IsNullOrEmpty(defaultTargetName) && handler.Target == defaultTargetName)
            {
                defaultTargetInfo = info;
            }
        }
    }
}
