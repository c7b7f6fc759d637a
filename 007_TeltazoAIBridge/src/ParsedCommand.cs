/*
 * Holds the outcome of parsing one command: recognition and help flags, command and target
 * strings, an error text and named parameters.
 */
using System;
using System.Collections.Generic;

namespace Teltazo.AIBridge
{
    public sealed class ParsedCommand
    {
        public bool Recognized { get; set; }
        public bool IsHelp { get; set; }
        public string CommandId { get; set; }
        public string Action { get; set; }
        public string TargetName { get; set; }
        public string NewName { get; set; }
        public string Echo { get; set; }
        public string Error { get; set; }

        /// <summary>
        /// Keys match ordinally and ignoring case, so "Count" and "count" name one entry; the map
        /// starts empty, not null.
        /// </summary>
        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }
}
