namespace CyneRex.PublicApi.Contracts.Common
{
    /// <summary>
    /// Error body of a failed PublicApi call.
    /// </summary>
    public sealed class ApiError
    {
        /// <summary>Machine-readable code, e.g. "not_found" or "failed_precondition".</summary>
        public string Error { get; set; }

        public string Message { get; set; }

        /// <summary>What the call needed (a scope or tier), passed on as sent.</summary>
        public object Required { get; set; }

        /// <summary>What the caller had, passed on as sent.</summary>
        public object Current { get; set; }
    }
}
