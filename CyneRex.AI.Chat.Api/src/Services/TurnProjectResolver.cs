/*
 * In Rag mode, picks the live project over the captured one when the live id is set and differs,
 * ignoring case; otherwise keeps the captured project.
 */
using System;
using CyneRex.AI.Abstracts.Enums;

namespace CyneRex.AI.Chat.Api.Services
{
    internal static class TurnProjectResolver
    {
        public static (string name, string directory, string id) Resolve(
            ChatModeKind mode,
            (string name, string directory, string id) captured,
            (string name, string directory, string id) live)
        {
            if (mode == ChatModeKind.Rag
                && !String.IsNullOrEmpty(live.id)
                && !String.Equals(live.id, captured.id, StringComparison.OrdinalIgnoreCase))
            {
                // A null name or directory becomes empty.
                return (live.name ?? String.Empty, live.directory ?? String.Empty, live.id);
            }
            return captured;
        }
    }
}
