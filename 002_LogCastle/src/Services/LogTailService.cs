using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipelines;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace LogCastle.Services;

/// <summary>
/// Async log file tailer. Reads all existing lines then watches for new ones.
/// Uses System.IO.Pipelines for high-performance async I/O.
/// </summary>
public sealed class LogTailService : IDisposable
{
    private readonly string _filePath;
    private readonly CancellationTokenSource _cts = new();
    private readonly Channel<string> _channel;
    private Task? _tailTask;
    private FileSystemWatcher? _watcher;
    private SemaphoreSlim? _fileSignal;

    /// <summary>Pending lines ready to be consumed by the view-model pump.</summary>
    public ChannelReader<string> Lines => _channel.Reader;

    public int LinesAvailable => _channel.Reader.Count;

    public LogTailService(string filePath)
    {
        _filePath = filePath;
        // Only TailAsync writes, while Lines, ReadAllLinesAsync and DrainLines may all read.
        _channel  = Channel.CreateUnbounded<string>(new UnboundedChannelOptions
        {
            SingleReader = false,
            SingleWriter = true,
        });
    }

    /// <summary>Start tailing. Existing lines are enqueued immediately.</summary>
    public void Start(int historyLines = 0)
    {
        _tailTask = Task.Run(() => TailAsync(historyLines, _cts.Token), _cts.Token);
    }

    /// <summary>Read lines from the channel asynchronously until it is completed.</summary>
    public async IAsyncEnumerable<string> ReadAllLinesAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        while (await _channel.Reader.WaitToReadAsync(ct))
        {
            while (_channel.Reader.TryRead(out var line))
                yield return line;
        }
    }

    // ── Private ────────────────────────────────────────────────────────────────
    private async Task TailAsync(int historyLines, CancellationToken ct)
    {
        // Wait until file exists
        while (!File.Exists(_filePath) && !ct.IsCancellationRequested)
            await Task.Delay(500, ct);

        // Also covers cancellation that arrives after the file appears.
        if (ct.IsCancellationRequested) return;

        // The sharing flags let the writer keep appending to the file, and rename or delete it,
        // while it is open here.
        using var fs = new FileStream(
            _filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 4096,
            options: FileOptions.SequentialScan | FileOptions.Asynchronous);

        // FileSystemWatcher fires change events when file grows
        _fileSignal = new SemaphoreSlim(0);
        var dir  = Path.GetDirectoryName(_filePath)!;
        var name = Path.GetFileName(_filePath);
        _watcher = new FileSystemWatcher(dir, name)
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size,
            EnableRaisingEvents = true
        };
        // A Stop that ran while the watcher was being made could not dispose it.
        if (ct.IsCancellationRequested) { _watcher.Dispose(); return; }
        // The handler captures a local so it always releases the semaphore this call created.
        var capturedSignal = _fileSignal;
        _watcher.Changed += (_, _) =>
        {
            // Stop disposes the semaphore while the watcher may still raise events, and Release on
            // a disposed semaphore throws, so errors are swallowed here.
            try { capturedSignal.Release(); } catch { }
        };

        // Read existing content (history)
        if (historyLines > 0)
        {
            // Collect last N lines via ring buffer
            var ring = new Queue<string>();
            await foreach (var line in ReadLinesFromPipeAsync(fs, ct).ConfigureAwait(false))
            {
                if (ring.Count >= historyLines) ring.Dequeue();
                ring.Enqueue(line);
            }
            foreach (var l in ring)
                await _channel.Writer.WriteAsync(l, ct);
        }
        else
        {
            await foreach (var line in ReadLinesFromPipeAsync(fs, ct).ConfigureAwait(false))
                await _channel.Writer.WriteAsync(line, ct);
        }

        // Tail mode: wait for new data
        while (!ct.IsCancellationRequested)
        {
            await foreach (var line in ReadLinesFromPipeAsync(fs, ct).ConfigureAwait(false))
                await _channel.Writer.WriteAsync(line, ct);

            // Wait for file change or poll every 1 s
            try
            {
                // A timeout returns false and the loop reads anyway, so growth is picked up within
                // a second without events. Several events in a row only cause reads that find
                // nothing new.
                await capturedSignal.WaitAsync(1000, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>Read complete lines from a stream using System.IO.Pipelines (high-perf).</summary>
    private static async IAsyncEnumerable<string> ReadLinesFromPipeAsync(
        Stream stream,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // leaveOpen keeps fs open, so each call makes a new reader that starts at the stream's
        // current position, just after the last bytes read.
        var reader = PipeReader.Create(stream, new StreamPipeReaderOptions(
            pool: null, bufferSize: 4096, minimumReadSize: 1, leaveOpen: true, useZeroByteReads: false));

        try
        {
            while (!ct.IsCancellationRequested)
            {
                var result = await reader.ReadAsync(ct).ConfigureAwait(false);

                var buffer = result.Buffer;

                while (TryReadLine(ref buffer, out var line))
                    yield return line;

                // Consumed stops at the start of any unfinished line and examined covers the whole
                // buffer, so the next ReadAsync waits for more bytes instead of returning the same
                // partial line again.
                reader.AdvanceTo(buffer.Start, buffer.End);

                // At the end of the file an unfinished line has been read from the stream but not
                // returned; stepping back over it lets the next call read it again once complete.
                if (result.IsCompleted) { stream.Seek(-buffer.Length, SeekOrigin.Current); break; }
            }
        }
        finally
        {
            // Release pipe state; the stream stays open for further reads.
            await reader.CompleteAsync().ConfigureAwait(false);
        }
    }

    private static bool TryReadLine(ref ReadOnlySequence<byte> buffer, out string line)
    {
        SequencePosition? lineFeed = buffer.PositionOf((byte)'\n');
        if (lineFeed == null)
        {
            line = "";
            return false;
        }

        var slice = buffer.Slice(0, lineFeed.Value);
        // Moves past the '\n' itself, so the slice and the next search both exclude it.
        buffer = buffer.Slice(buffer.GetPosition(1, lineFeed.Value));

        // Strip trailing \r for \r\n line endings.
        line = DecodeUtf8Line(slice);
        return true;
    }

    /// <summary>
    /// Decode a single line slice to string. Handles \r\n stripping and
    /// zero-length slices uniformly across two paths:
    ///   - Single-segment fast path: read FirstSpan directly.
    ///   - Multi-segment fallback: copy to a rented buffer, decode, return.
    /// </summary>
    private static string DecodeUtf8Line(ReadOnlySequence<byte> slice)
    {
        if (slice.IsSingleSegment)
        {
            var span = slice.FirstSpan;
            if (span.Length > 0 && span[span.Length - 1] == (byte)'\r')
                span = span.Slice(0, span.Length - 1);
            if (span.IsEmpty)
                return string.Empty;
            return Encoding.UTF8.GetString(span);
        }

        int total = (int)slice.Length;
        // Rent may return a larger array, so only the first total bytes are used.
        byte[] rented = System.Buffers.ArrayPool<byte>.Shared.Rent(total);
        try
        {
            slice.CopyTo(rented);
            // For "ab\r", total is 3 and n is 2.
            int n = total > 0 && rented[total - 1] == (byte)'\r' ? total - 1 : total;
            return n == 0 ? string.Empty : Encoding.UTF8.GetString(rented, 0, n);
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(rented);
        }
    }

    /// <summary>Returns all lines currently buffered in the channel (non-blocking).</summary>
    public List<string> DrainLines(int maxCount = int.MaxValue)
    {
        var result = new List<string>();
        int count = 0;
        while (count < maxCount && _channel.Reader.TryRead(out var line))
        {
            result.Add(line);
            count++;
        }
        return result;
    }

    public void SwitchFile(string newPath)
    {
        Stop();
    }

    public void Stop()
    {
        _cts.Cancel();
        _watcher?.Dispose();
        _fileSignal?.Dispose();
        // TryComplete lets ReadAllLinesAsync finish once the buffered lines are read. It also
        // tolerates a second Stop from Dispose.
        _channel.Writer.TryComplete();
    }

    public void Dispose()
    {
        Stop();
        _cts.Dispose();
    }
}
