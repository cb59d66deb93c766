using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;

namespace Caldevel.Infrastructure;

/// <summary>
/// Eén caldevel per gebruikerssessie. Een tweede start geeft zijn argumenten (te openen
/// bestanden) via een named pipe aan de eerste en stopt dan.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    //  Pipes zijn machinebreed; gebruiker en sessie in de naam houden ze per gebruikerssessie.
    private static readonly string Name =
        $"{AppIdentity.Key}-{WindowsIdentity.GetCurrent().User?.Value}-{Process.GetCurrentProcess().SessionId}";

    private readonly Mutex _mutex = new(false, @"Local\" + Name);
    private readonly CancellationTokenSource _stop = new();
    private bool _owned;

    public bool TryAcquire()
    {
        try
        {
            _owned = _mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            //  De vorige caldevel is zonder opruimen gestopt; de mutex is nu van ons.
            _owned = true;
        }

        return _owned;
    }

    public static void SendToPrimary(string[] args)
    {
        //  De eerste caldevel heeft een andere werkmap: relatieve paden worden hier volledig.
        var absolute = args.Select(a => a.StartsWith("--", StringComparison.Ordinal) ? a : Path.GetFullPath(a)).ToArray();
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(5000);
            JsonSerializer.Serialize(pipe, absolute);
            pipe.WaitForPipeDrain();
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            //  De eerste caldevel luistert (nog) niet; deze start eindigt zonder door te geven.
        }
    }

    /// <summary>Roept <paramref name="received"/> aan (op een achtergrondthread) voor elke tweede start.</summary>
    public void StartServer(Action<string[]> received)
    {
        var token = _stop.Token;
        Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await using var pipe = new NamedPipeServerStream(Name, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await pipe.WaitForConnectionAsync(token);
                    if (await JsonSerializer.DeserializeAsync<string[]>(pipe, cancellationToken: token) is { } args)
                        received(args);
                }
                catch (Exception ex) when (ex is IOException or JsonException)
                {
                    //  Een afgebroken of onleesbare boodschap; wacht op de volgende.
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        });
    }

    public void Dispose()
    {
        _stop.Cancel();
        if (_owned)
            _mutex.ReleaseMutex();
        _owned = false;
        _mutex.Dispose();
    }
}
