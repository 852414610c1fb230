using System;

namespace CyneRex.AI.Chat.Api
{
    /// <summary>
    /// Shared-secret marker checked on incoming /api/* requests. When no secret
    /// is configured every request is accepted.
    /// </summary>
    public sealed class ChatApiIngress
    {
        public const string HeaderName = "X-Zenvalor-Ai-Ingress";

        private readonly string _secret;

        public ChatApiIngress(string secret)
        {
            // Empty and null both mean unconfigured, so an empty header can never match.
            _secret = string.IsNullOrEmpty(secret) ? null : secret;
        }

        public bool IsConfigured
        {
            get { return _secret != null; }
        }

        /// <summary>
        /// Lets outgoing calls carry the same secret; nothing is set when unconfigured.
        /// </summary>
        public void PresentTo(Action<string, string> setHeader)
        {
            if (_secret != null) setHeader(HeaderName, _secret);
        }

        public bool Accepts(string presented)
        {
            if (_secret == null) return true;
            // Length is checked first, so the loop only indexes within both strings.
            if (presented == null || presented.Length != _secret.Length) return false;

            // Compared without short-circuiting, so a wrong guess takes as long as a
            // right one. Equality alone would let the token be learned a character
            // at a time from response timing.
            var mismatch = 0;
            for (var i = 0; i < _secret.Length; i++)
                mismatch |= _secret[i] ^ presented[i];

            return mismatch == 0;
        }
    }
}
