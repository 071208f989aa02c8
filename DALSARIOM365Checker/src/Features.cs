namespace DALSARIO.M365Checker;

/// <summary>Which builds of the app compile in optional features.</summary>
internal static class Features
{
    /// <summary>True when this build targets M365 tenants.</summary>
#if TENANT_TARGET
    public static readonly bool Tenant = true;
#else
    public static readonly bool Tenant = false;
#endif
}
