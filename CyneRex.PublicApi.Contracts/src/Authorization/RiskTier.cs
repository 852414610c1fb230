namespace CyneRex.PublicApi.Contracts.Authorization
{
    /// <summary>Risk tier of an operation, from read-only (T0) to code execution (T3).</summary>
    public enum RiskTier
    {
        T0,
        T1,
        T2,
        T3,
    }
}
