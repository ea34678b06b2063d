using System.Threading;
using System.Threading.Tasks;

namespace Garnotia.Setup
{
    /// <summary>The steps the setup wizard performs: runtime detection,
    /// preparation, runtime download and installation, and app installation.</summary>
    internal interface ISetupOperations
    {
        /// <summary>
        /// When true, the runtime ships with the setup and need not be downloaded.
        /// </summary>
        bool RuntimeBundled { get; }
        string DetectRuntime();
        Task PrepareAsync(System.IProgress<SetupProgress> progress, CancellationToken cancellation);
        Task DownloadRuntimeAsync(System.IProgress<SetupProgress> progress, CancellationToken cancellation);
        /// <summary>
        /// Returns an integer result code from the runtime installation.
        /// </summary>
        Task<int> InstallRuntimeAsync();
        /// <summary>
        /// Returns an integer result code from the application installation.
        /// </summary>
        Task<int> InstallAppAsync();
    }
}
