using System;
using System.Collections.Generic;
using System.Linq;
using CyneRex.AI.Abstracts.Enums;

namespace CyneRex.AI.Application.Services
{
    /// <summary>The chat settings the frontend reads.</summary>
    public sealed class ChatConfigurationService
    {
        public sealed class ChatConfiguration
        {
            /// <summary>The modes a chat turn accepts (Generation is not one).</summary>
            public List<string> Modes { get; set; }
        }

        public ChatConfiguration GetConfiguration()
        {
            return new ChatConfiguration
            {
                Modes = Enum.GetValues(typeof(ChatModeKind)).Cast<ChatModeKind>()
                    .Where(m => m != ChatModeKind.Generation).Select(m => m.ToString()).ToList()
            };
        }
    }
}
