namespace DorteRia.App.Hosting;

/// <summary>
/// Gates engine activity on the tray UI actually being constructed.
/// The engine loop and the update check wait for it before doing any work.
/// </summary>
public sealed class UiReadyGate
{
    /// <summary>
    /// Asynchronous continuations keep SignalReady's caller from running the waiting loops inline.
    /// </summary>
    private readonly System.Threading.Tasks.TaskCompletionSource _ready =
        new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

    public Task Ready => _ready.Task;
    /// <summary>
    /// Extra calls are ignored.
    /// </summary>
    public void SignalReady() => _ready.TrySetResult();
}
