namespace Garnotia.Setup
{
    /// <summary>What kind of setup this build is: the offline setup carries the .NET runtime inside
    /// the GARNOTIA package, the online setup downloads it from Microsoft.</summary>
    internal static class PayloadInfo
    {
#if RUNTIME_BUNDLED
        internal static readonly bool RuntimeBundled = true;
#else
        internal static readonly bool RuntimeBundled = false;
#endif
    }
}
