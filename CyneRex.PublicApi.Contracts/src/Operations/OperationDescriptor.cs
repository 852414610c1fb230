/*
 * Holds one public API operation as an immutable record: its id, domain, method and route, risk
 * tier and scope, whether it is implemented, deprecation with an optional sunset date, success and
 * extra response codes, query parameters, and whether it starts execution. All properties are
 * get-only and set once in the constructor. Nothing checks the values, so callers reading a
 * descriptor must handle nulls themselves.
 */
using System;
using System.Collections.Generic;
using CyneRex.PublicApi.Contracts.Authorization;

namespace CyneRex.PublicApi.Contracts.Operations
{
    /// <summary>
    /// One entry of <see cref="OperationCatalog"/>; every value is kept as given.
    /// </summary>
    public sealed class OperationDescriptor
    {
        public OperationDescriptor(
            string operationId,
            ApiDomain domain,
            HttpVerb method,
            string path,
            RiskTier tier,
            string scope,
            string description,
            bool implemented,
            bool isDeprecated,
            DateTimeOffset? sunsetDate,
            int successStatusCode,
            IReadOnlyList<AdditionalResponse> additionalResponses,
            IReadOnlyList<QueryParameter> query,
            bool startsExecution)
        {
            // Assigns every argument unchecked: null strings and null lists are stored as null,
            // and no value is range-checked.
            OperationId = operationId;
            Domain = domain;
            Method = method;
            Path = path;
            Tier = tier;
            Scope = scope;
            Description = description;
            Implemented = implemented;
            IsDeprecated = isDeprecated;
            SunsetDate = sunsetDate;
            SuccessStatusCode = successStatusCode;
            AdditionalResponses = additionalResponses;
            Query = query;
            StartsExecution = startsExecution;
        }

        public string OperationId { get; }

        public ApiDomain Domain { get; }

        public HttpVerb Method { get; }

        /// <summary>Route relative to the API root, e.g. "/projects/current".</summary>
        public string Path { get; }

        public RiskTier Tier { get; }

        /// <summary>Required scope; null when the operation needs none.</summary>
        public string Scope { get; }

        public string Description { get; }

        public bool Implemented { get; }

        public bool IsDeprecated { get; }

        /// <summary>
        /// Independent of IsDeprecated; the constructor does not tie a sunset date to the
        /// deprecated flag.
        /// </summary>
        public DateTimeOffset? SunsetDate { get; }

        /// <summary>
        /// Any int is accepted; nothing limits it to a 2xx code.
        /// </summary>
        public int SuccessStatusCode { get; }

        /// <summary>Null when none were listed.</summary>
        public IReadOnlyList<AdditionalResponse> AdditionalResponses { get; }

        /// <summary>Null when none were listed.</summary>
        public IReadOnlyList<QueryParameter> Query { get; }

        public bool StartsExecution { get; }
    }
}
