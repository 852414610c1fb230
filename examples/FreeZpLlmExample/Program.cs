// Example for CyneRex.FreeZpLlm: FreeZpLlmHostClient against the key service at <serviceUrl> with the configured key <key>.
// Usage: FreeZpLlmExample.exe <serviceUrl> <key>
using System;
using System.Threading;
using System.Threading.Tasks;
using CyneRex.FreeZpLlm;

static class Program
{
    static void Main(string[] args)
    {
        var ct = CancellationToken.None;
        // The key provider ignores its argument and always returns args[1]; args[0] is the service
        // URL, and the last argument supplies the member id.
        var client = new FreeZpLlmHostClient(_ => Task.FromResult(args[1]), args[0], () => "example-member");
        Console.WriteLine("Service: " + client.ServiceBaseUrl);
        string key = client.GetAiKeyAsync(null, ct).Result;
        Console.WriteLine("Key: " + (string.IsNullOrEmpty(key) ? "no key" : key));
        // Both calls pass null, so comparing the second key with the first shows whether the
        // client reused its key or fetched a new one.
        string again = client.GetAiKeyAsync(null, ct).Result;
        Console.WriteLine(string.IsNullOrEmpty(again) ? "Again: no key" : again == key ? "Again: same key (cached)" : "Again: renewed key " + again);
        foreach (var plan in new[] { FreeZpLlmPlan.Small, FreeZpLlmPlan.Medium })
        {
            // Each plan is queried in its own try, so a failure on one plan still lets the next be
            // printed; .Result wraps errors in AggregateException, and only the inner message is
            // shown.
            try
            {
                FreeZpLlmQuotaInfo q = client.GetQuotaAsync(plan, ct).Result;
                Console.WriteLine("Quota {0}: used {1}, limit {2}, remaining {3}, resets {4}", q.Plan, q.Used, q.Limit, q.Remaining, q.ResetAtUtc);
            }
            catch (AggregateException e) { Console.WriteLine("Quota {0}: {1}", plan, e.InnerException.Message); }
        }
        // Passing the last key as the rejected one asks for a replacement; true is printed only
        // when a non-null key that differs from it comes back.
        string replaced = client.GetAiKeyAsync(again, ct).Result;
        Console.WriteLine("Rejected key replaced: " + (replaced != null && replaced != again));

        // This client is built without a member-id provider and with a configured key the service
        // does not know.
        var wrong = new FreeZpLlmHostClient(_ => Task.FromResult("not-a-known-key"), args[0]);
        Console.WriteLine("Wrong configured key, rejected key renewal: " + (wrong.GetAiKeyAsync(replaced, ct).Result ?? "null"));
        try { wrong.GetQuotaAsync(FreeZpLlmPlan.Small, ct).Wait(); }
        catch (AggregateException e) { Console.WriteLine("Wrong configured key, quota: " + e.InnerException.Message); }
    }
}
