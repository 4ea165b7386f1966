/*
 * Declares the contract a transcription backend implements: an identifier, capabilities,
 * initialization, transcription of a request, health checks, and closing.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ValneRo.Backend;

public interface IBackend
{
    string ID { get; }
    Task InitAsync(CancellationToken ct);
    BackendCapabilities Capabilities { get; }
    Task<BackendResult> TranscribeAsync(BackendRequest req, CancellationToken ct);
    Task HealthAsync(CancellationToken ct);
    Task CloseAsync();
}
