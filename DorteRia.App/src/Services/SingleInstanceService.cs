using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using DorteRia.Shared;

namespace DorteRia.App.Services;

/// <summary>
/// Exclusive launch lock plus a tiny named pipe so a second launch can hand
/// off to the first and exit.
/// </summary>
public sealed class SingleInstanceService : IDisposable
{
    private Mutex? _mutex;
    private CancellationTokenSource? _cts;
    public event Action? Activated;

    /// <summary>
    /// Call once per process. The mutex reference is kept either way until Dispose. True means this
    /// launch is the first one.
    /// </summary>
    public bool TryAcquire()
    {
        _mutex = new Mutex(true, DorteRiaConstants.SingleInstanceMutexName, out var createdNew);
        return createdNew;
    }

    public void SignalExistingInstance()
    {
        try
        {
            // CurrentUserOnly limits the handoff to the same user, matching the per-user instance
            // rule. Connect waits at most one second.
            using var client = new NamedPipeClientStream(".", DorteRiaConstants.SingleInstancePipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(1000);
            // The byte's value is never inspected. Any connection that writes counts as an
            // activation.
            client.WriteByte(1);
        }
        catch
        {
            // Best-effort handoff — if the running instance can't be reached, just let this launch exit.
        }
    }

    public void StartActivationListener()
    {
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => ListenAsync(_cts.Token));
    }

    private async Task ListenAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // One server instance exists at a time, and a new one is made each loop. A client
                // that arrives in between can time out.
                using var server = new NamedPipeServerStream(
                    DorteRiaConstants.SingleInstancePipeName,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

                await server.WaitForConnectionAsync(token);
                server.ReadByte();

                // Raised on a thread-pool thread. Subscribers must marshal to the UI thread
                // themselves.
                Activated?.Invoke();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Fall through to the next connection attempt on any other failure.
            }
        }
    }

    public void Dispose()
    {
        // Cancelling ends the pending WaitForConnectionAsync, and the loop exits through
        // OperationCanceledException.
        _cts?.Cancel();
        _mutex?.Dispose();
    }
}
