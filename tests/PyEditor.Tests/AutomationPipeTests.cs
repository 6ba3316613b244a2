/*
 * Starts the automation pipe with a handler that echoes the argument for the verb "echo" and
 * returns AutomationPipe.Unknown for any other verb. It then connects as a pipe client and checks
 * that each JSON request line gets exactly one JSON reply line.
 */
using System.IO.Pipes;
using PyEditor.Desktop;

namespace PyEditor.Tests;

public sealed class AutomationPipeTests
{
    [Fact]
    public async Task A_request_is_answered_over_the_pipe_with_the_handler_result()
    {
        Environment.SetEnvironmentVariable("PYEDITOR_AUTOMATION", "1");
        AutomationPipe.StartIfEnabled((verb, argument) =>
            Task.FromResult<object?>(verb == "echo" ? new { Echo = argument } : AutomationPipe.Unknown));

        using var pipe = new NamedPipeClientStream(".", AutomationPipe.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(10000);
        using var reader = new StreamReader(pipe);
        using var writer = new StreamWriter(pipe) { AutoFlush = true };

        // The '|' in the argument must come back unchanged inside the JSON reply.
        await writer.WriteLineAsync("""{"verb":"echo","argument":"a|b"}""");
        Assert.Equal("""{"Echo":"a|b"}""", await reader.ReadLineAsync());
        // A request with no argument and an unhandled verb gets the Unknown result, which is
        // written as an error object.
        await writer.WriteLineAsync("""{"verb":"nothing"}""");
        Assert.Equal("""{"Error":"unknown verb"}""", await reader.ReadLineAsync());
    }
}
