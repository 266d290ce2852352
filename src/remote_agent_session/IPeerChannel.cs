namespace remote_agent_session;

/// <summary>
/// The connection to the technician as FileTransfers sees it: JSON control messages and RPF1
/// binary chunks. Implementations must accept calls from several tasks at once.
/// </summary>
public interface IPeerChannel
{
    Task SendJsonAsync(object message, CancellationToken ct);

    Task SendBinaryAsync(ReadOnlyMemory<byte> data, CancellationToken ct);
}
