using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace PyEditor.Core.Processes;

/// <summary>
/// Runs processes with a combined timeout+cancellation, bounded output capture and
/// whole-tree cleanup on timeout/cancel.
/// </summary>
public static class ProcessRunner
{
    /// <summary>
    /// Default per-stream capture cap (8 MiB). Prevents a runaway child from exhausting memory
    /// by flooding stdout/stderr. Output beyond the cap is dropped and
    /// <see cref="ProcessResult.OutputTruncated"/> is set.
    /// </summary>
    public const int DefaultOutputLimit = 8 * 1024 * 1024;

    /// <summary>
    /// Time to let output drain after the process chain exits or is killed. No pipe read can be
    /// awaited before then: a detached descendant or a child that ignores stdin closure may keep
    /// stdout open indefinitely, so reaping processes and deciding the result cannot wait for EOF.
    /// </summary>
    internal static readonly TimeSpan OutputGracePeriod = TimeSpan.FromSeconds(2);

    /// <summary>
    /// A <see cref="StringBuilder"/> capped at <paramref name="limit"/> characters, with an
    /// out-of-band <see cref="Truncated"/> flag. Appends lock on the buffer itself.
    /// </summary>
    private sealed class BoundedBuffer(int limit, Action onOverflow)
    {
        private readonly int _limit = limit;
        private readonly Action _onOverflow = onOverflow;
        private readonly StringBuilder _builder = new();

        public bool Truncated { get; private set; }

        public void Append(ReadOnlySpan<char> text)
        {
            // Locking on the instance lets RunAsync take the same lock to snapshot the text while
            // a reader is still appending.
            lock (this)
            {
                AppendLocked(text);
            }
        }

        private void AppendLocked(ReadOnlySpan<char> text)
        {
            // Room is clamped at zero so a buffer already at the limit slices to an empty span
            // instead of a negative length. Example: limit 10, length 8, 5 chars appended keeps 2.
            int room = Math.Max(0, _limit - _builder.Length);
            if (text.Length > room)
            {
                text = text[..room];
                // The overflow callback fires only once per buffer, on the first append that
                // doesn't fit; later drops only lose text.
                if (!Truncated)
                {
                    Truncated = true;
                    _onOverflow();
                }
            }
            _builder.Append(text);
        }

        public override string ToString() => _builder.ToString();
    }

    public static async Task<ProcessResult> RunAsync(
        ProcessCommand command,
        TimeSpan? timeout = null,
        int outputLimit = DefaultOutputLimit,
        CancellationToken cancellationToken = default)
    {
        using var process = new Process { StartInfo = command.ToStartInfo() };

        try
        {
            process.Start();
        }
        catch (Win32Exception ex)
        {
            // A process that cannot be started is reported as an error result instead of throwing.
            return new ProcessResult(-1, "", $"Could not start {command.FileName}: {ex.Message}", false, false);
        }

        // With no timeout the source never fires, so only caller cancellation or overflow can stop
        // the wait.
        using var timeoutSource = new CancellationTokenSource(timeout ?? Timeout.InfiniteTimeSpan);
        // Cancelled when either output stream exceeds its capture cap.
        using var overflowSource = new CancellationTokenSource();
        void onOverflow()
        {
            // The callback can run from a reader that is still draining after the run has returned
            // and disposed the source.
            try { overflowSource.Cancel(); }
            catch (ObjectDisposedException) { /* the run has already finished */ }
        }
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(
            timeoutSource.Token, cancellationToken, overflowSource.Token);

        var stdout = new BoundedBuffer(outputLimit, onOverflow);
        var stderr = new BoundedBuffer(outputLimit, onOverflow);

        // A child that ignores stdin (lint, some interpreters) must not stall here. Drain the
        // output until exit, but keep the deadline, overflow, and cancellation effective while
        // stdin is still being consumed.
        Task readOut = PumpAsync(process.StandardOutput, stdout);
        // Both streams are drained at once, before stdin is written, so a child blocked on a full
        // stdout or stderr pipe cannot deadlock the input write.
        Task readErr = PumpAsync(process.StandardError, stderr);
        bool timedOut = false;
        try
        {
            try
            {
                if (command.StandardInput is { } input)
                {
                    // The write observes the linked token so a child that never reads stdin cannot
                    // hold the run past the deadline, the cap or a cancel.
                    await process.StandardInput.WriteAsync(input.AsMemory(), linked.Token);
                }
                // Closing stdin signals EOF to children that read until end of input.
                process.StandardInput.Close();
            }
            catch (IOException) { /* child exited without reading its stdin */ }

            await process.WaitForExitAsync(linked.Token);
        }
        catch (OperationCanceledException)
        {
            // An overflow can finish the run before the deadline, but both sources may be
            // cancelled by then; timedOut is only reported when the deadline fired and no cap was
            // hit.
            timedOut = timeoutSource.IsCancellationRequested && !overflowSource.IsCancellationRequested;
            // The tree is killed before the caller's cancellation is rethrown, so no descendant
            // outlives a cancelled run.
            KillTree(process);
            // Waiting again with no token makes sure ExitCode is readable after the kill.
            await process.WaitForExitAsync(CancellationToken.None);
            // Caller cancellation surfaces as an exception, while timeout and overflow fall
            // through to a normal result.
            cancellationToken.ThrowIfCancellationRequested();
        }

        // Retain only a bounded grace period after the process chain is reaped. A descendant or
        // blocked input writer can outlive the root process, so output capture is best-effort.
        await Task.WhenAny(Task.WhenAll(readOut, readErr), Task.Delay(OutputGracePeriod, CancellationToken.None));

        // Snapshot the captured output under the BoundedBuffer locks: a still-draining reader can
        // append concurrently.
        lock (stdout)
        lock (stderr)
        {
            return new ProcessResult(process.ExitCode, stdout.ToString(), stderr.ToString(), timedOut, stdout.Truncated || stderr.Truncated);
        }

    }

    /// <summary>
    /// Kills the process together with all of its descendants.
    /// </summary>
    public static void KillTree(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException)
        {
            // Already exited — fine.
        }
        catch (Win32Exception)
        {
            // Access denied on an already-dead process tree — fine.
        }
    }

    /// <summary>
    /// Drains <paramref name="reader"/> into <paramref name="buffer"/>, decoding the raw stream
    /// with the reader's encoding and dropping a leading byte-order mark.
    /// </summary>
    private static async Task PumpAsync(StreamReader reader, BoundedBuffer buffer)
    {
        byte[] bytes = new byte[8192];
        // Worst-case char count for one fixed read buffer, so each Convert cannot overflow the
        // output array — and decode with the stream's own (BOM-sniffed) encoding, statefully
        // across reads, so a multi-byte character split across the fixed buffer still decodes.
        var characters = new char[reader.CurrentEncoding.GetMaxCharCount(bytes.Length)];
        Decoder decoder = reader.CurrentEncoding.GetDecoder();
        bool first = true;
        try
        {
            int count;
            // Reading the base stream directly bypasses the reader's own buffering; the reader is
            // only used for its detected encoding.
            while ((count = await reader.BaseStream.ReadAsync(bytes)) > 0)
            {
                Append(decoder.GetChars(bytes, 0, count, characters, 0));
            }
            // Flush any held-back partial sequence as a replacement at EOF.
            Append(decoder.GetChars(Array.Empty<byte>(), 0, 0, characters, 0, flush: true));
        }
        catch (IOException)
        {
            // Pipe closed abruptly (process killed).
        }
        catch (ObjectDisposedException) { }

        void Append(int count)
        {
            // Only the very first decoded character is checked for a byte-order mark; reads that
            // decode to zero characters leave the check pending for the next read.
            int start = first && count > 0 && characters[0] == '\uFEFF' ? 1 : 0; // leading byte-order mark
            if (count > 0)
            {
                first = false;
            }
            buffer.Append(characters.AsSpan(start, count - start));
        }
    }

}
