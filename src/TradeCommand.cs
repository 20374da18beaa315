/*
 * Pairs one of six trade operation kinds with a string-keyed payload and records, in UTC, when the
 * command was created.
 */
namespace DradaNix
{
    using System;
    using System.Collections.Generic;
    public enum TradeCommandType
    {
        OpenPosition,
        ClosePosition,
        ModifyPosition,
        OpenPending,
        ClosePending,
        ModifyPending
    }

    public class TradeCommand
    {
        public TradeCommandType CommandType { get; set; }
        public Dictionary<string, object> Payload { get; set; }
        /// <summary>
        /// Set once at construction and read-only afterwards.
        /// </summary>
        public DateTime EnqueuedTime { get; } = DateTime.UtcNow;

        public TradeCommand(TradeCommandType type, Dictionary<string, object> payload)
        {
            CommandType = type;
            // The caller's dictionary reference is kept, not copied.
            Payload = payload;
        }
    }
}
