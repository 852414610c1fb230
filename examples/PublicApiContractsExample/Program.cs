/*
 * Prints one catalog operation's method, path, tier, scope, success status and extra responses, or
 * a not-found line, then lists every Android-domain operation.
 */
using System;
using CyneRex.PublicApi.Contracts.Operations;

// Looks one operation up by id (default "group_position_set") and lists the Android domain.
var id = args.Length > 0 ? args[0] : "group_position_set";
var op = OperationCatalog.Find(id);
if (op == null)
{
    Console.WriteLine($"{id}: no such operation");
}
else
{
    // A null Scope prints as "-".
    Console.WriteLine($"{op.OperationId}: {op.Method.ToString().ToUpperInvariant()} {op.Path} tier={op.Tier} scope={op.Scope ?? "-"} success={op.SuccessStatusCode}");
    Console.WriteLine($"  {op.Description}");
    // A null AdditionalResponses becomes an empty array, so the loop simply runs zero times.
    foreach (var r in op.AdditionalResponses ?? Array.Empty<AdditionalResponse>())
        Console.WriteLine($"  {r.Status} {r.Code}: {r.Description}");
}

Console.WriteLine($"{ApiDomain.Android} operations:");
foreach (var a in OperationCatalog.ForDomain(ApiDomain.Android))
    Console.WriteLine($"  {a.OperationId,-18} {a.Method,-6} {a.Path}");
