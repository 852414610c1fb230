/*
 * Wraps a header dictionary for reading only and lists each header name with its values as a
 * string sequence.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace HttpExecutor.Models.TlsClientModels
{
    public sealed class CustomHttpHeaders : IEnumerable<KeyValuePair<string, IEnumerable<string>>>
    {
        private readonly Dictionary<string, string[]> _headers;

        public CustomHttpHeaders(Dictionary<string, string[]> headers)
        {
            // A null dictionary becomes an empty one, so Count and enumeration never fail on null.
            _headers = headers ?? new Dictionary<string, string[]>();
        }

        /// <summary>
        /// Count is a method here, not a property.
        /// </summary>
        public int Count() => _headers.Count;
        
        public IEnumerator<KeyValuePair<string, IEnumerable<string>>> GetEnumerator()
        {
            return _headers.Select(kvp => new KeyValuePair<string, IEnumerable<string>>(kvp.Key, kvp.Value)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
