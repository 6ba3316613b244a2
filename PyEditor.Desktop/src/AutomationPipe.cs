using System.IO.Pipes;
using System.Text.Json;

namespace PyEditor.Desktop;

/// <summary>
/// The transport that end-to-end tests drive the running app through. It exists only when
/// PYEDITOR_AUTOMATION is 1, so an ordinary start opens no pipe another local process could talk to.
/// Each request is one JSON line, {"verb": ..., "argument": ...}; each answer is one JSON line, the
/// handler's result.
/// </summary>
public static class AutomationPipe
{
    public const string PipeName = "PyEditor.Automation";

    /// <summary>What a handler returns for a verb it does not know.</summary>
    public static readonly object Unknown = new { Error = "unknown verb" };

    private sealed record Request(string Verb, string? Argument);

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static void StartIfEnabled(Func<string, string, Task<object?>> handler)
    {
        if (Environment.GetEnvironmentVariable("PYEDITOR_AUTOMATION") != "1")
        {
            return;
        }
        // Handlers touch windows and controls, so each runs on the thread that started the pipe.
        var context = SynchronizationContext.Current;
        _ = Task.Run(() => ListenAsync(handler, context));
    }

    private static async Task ListenAsync(Func<string, string, Task<object?>> handler, SynchronizationContext? context)
    {
        while (true)
        {
            var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync();
            }
            catch (IOException error)
            {
                pipe.Dispose();
                Log.Error("Automation pipe stopped", error);
                return;
            }
            // The next client can connect while this one is still being answered.
            _ = ServeAsync(pipe, handler, context);
        }
    }

    private static async Task ServeAsync(NamedPipeServerStream pipe, Func<string, string, Task<object?>> handler, SynchronizationContext? context)
    {
        await using (pipe)
        {
            using var reader = new StreamReader(pipe);
            await using var writer = new StreamWriter(pipe) { AutoFlush = true };
            try
            {
                while (await reader.ReadLineAsync() is { } line)
                {
                    await writer.WriteLineAsync(await AnswerAsync(line, handler, context));
                }
            }
            catch (IOException)
            {
                // The client went away mid-answer; nothing is left to tell it.
            }
        }
    }

    private static async Task<string> AnswerAsync(string line, Func<string, string, Task<object?>> handler, SynchronizationContext? context)
    {
        try
        {
            var request = JsonSerializer.Deserialize<Request>(line, Json) ?? throw new JsonException("empty request");
            var result = await OnContext(context, () => handler(request.Verb, request.Argument ?? ""));
            return JsonSerializer.Serialize(result, result?.GetType() ?? typeof(object), Json);
        }
        // A failing verb answers with its error, so the test sees why instead of a dropped pipe.
        catch (Exception error)
        {
            Log.Error("Automation request failed: " + line, error);
            return JsonSerializer.Serialize(new { Error = error.Message }, Json);
        }
    }

    private static Task<object?> OnContext(SynchronizationContext? context, Func<Task<object?>> work)
    {
        if (context is null)
        {
            return work();
        }
        var done = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        context.Post(async _ =>
        {
            try
            {
                done.SetResult(await work());
            }
            catch (Exception error)
            {
                done.SetException(error);
            }
        }, null);
        return done.Task;
    }
}
