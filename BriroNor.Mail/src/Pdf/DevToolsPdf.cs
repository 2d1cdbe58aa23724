using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace BriroNor.Mail.Pdf;

/// <summary>The engine rejected a command — carries the browser's own message.</summary>
public sealed class DevToolsException(string message, bool connectionLost = false) : Exception(message)
{
    /// <summary>The websocket is gone; nothing already running can continue.</summary>
    public bool ConnectionLost { get; } = connectionLost;
}

/// <summary>
/// One Chrome DevTools connection: JSON commands out, monotonically increasing ids, replies
/// matched back to their callers by id, everything else offered to a subscriber as an event.
/// One instance per browser process — sessions are just ids on top of it.
/// </summary>
internal sealed class DevToolsConnection : IAsyncDisposable
{
    private readonly ClientWebSocket _socket = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> _pending = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _closing = new();
    private Task? _receiveLoop;
    private int _nextId;

    /// <summary>Every message that is not a reply to a waiting command. Called on the receive thread — keep it quick.</summary>
    public Action<string, JsonObject, string?>? OnEvent { get; set; }

    private const string EngineGone = "The PDF engine (Microsoft Edge) closed unexpectedly.";

    public static async Task<DevToolsConnection> ConnectAsync(Uri uri, CancellationToken ct)
    {
        var connection = new DevToolsConnection();
        // Zero turns off client keep-alive pings on the socket.
        connection._socket.Options.KeepAliveInterval = TimeSpan.Zero; // no keep-alive pings
        await connection._socket.ConnectAsync(uri, ct).ConfigureAwait(false);
        // Replies are only read by this loop, so it must start before any SendAsync waits.
        connection._receiveLoop = Task.Run(connection.ReceiveLoopAsync);
        return connection;
    }

    /// <summary>Sends a command and waits for its reply, scoped to a target session when one is given.</summary>
    public async Task<JsonObject> SendAsync(string method, JsonObject? parameters = null, string? sessionId = null,
                                            CancellationToken ct = default)
    {
        // Ids start at 1 and stay unique across threads.
        int id = Interlocked.Increment(ref _nextId);
        var message = new JsonObject { ["id"] = id, ["method"] = method, ["params"] = parameters ?? new JsonObject() };
        if (sessionId != null) message["sessionId"] = sessionId;

        var reply = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before sending so a fast reply cannot arrive with nobody to
        // take it.
        _pending[id] = reply;

        byte[] payload = Encoding.UTF8.GetBytes(message.ToJsonString());
        // Sends are serialised because a WebSocket allows only one send at a time.
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _socket.SendAsync(payload, WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
        {
            // Removed so the dead command does not linger until the receive loop fails it.
            _pending.TryRemove(id, out _);
            throw new DevToolsException(EngineGone, connectionLost: true);
        }
        finally { _sendLock.Release(); }

        // Cancelling abandons only the wait; a reply that comes later finds no waiter and is
        // dropped.
        using var cancel = ct.Register(() => reply.TrySetCanceled(ct));
        var response = await reply.Task.ConfigureAwait(false);
        if (response["error"] is JsonObject error)
            throw new DevToolsException($"{method}: {error["message"]?.GetValue<string>() ?? "failed"}");
        return response["result"] as JsonObject ?? new JsonObject();
    }

    /// <summary>Fire and forget, for commands whose reply nothing waits for.</summary>
    public void Post(string method, JsonObject? parameters, string? sessionId)
        => _ = SendAsync(method, parameters, sessionId).ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();
        try
        {
            while (!_closing.IsCancellationRequested && _socket.State == WebSocketState.Open)
            {
                // Messages can span several receives; the stream collects them until EndOfMessage.
                var result = await _socket.ReceiveAsync(buffer, _closing.Token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;

                var reply = JsonNode.Parse(message.GetBuffer().AsSpan(0, (int)message.Length)) as JsonObject;
                // Reset after parsing so the next message starts empty.
                message.SetLength(0);
                if (reply == null) continue;

                // A reply whose id has no waiter, such as a cancelled one, falls through and is
                // not treated as an event.
                if (reply["id"] is JsonValue idNode && _pending.TryRemove(idNode.GetValue<int>(), out var waiter))
                {
                    waiter.TrySetResult(reply);
                    continue;
                }

                if (reply["method"]?.GetValue<string>() is { } eventName)
                {
                    // Subscriber exceptions are swallowed so they cannot end the receive loop.
                    try { OnEvent?.Invoke(eventName, (reply["params"] as JsonObject) ?? new JsonObject(), reply["sessionId"]?.GetValue<string>()); }
                    catch (Exception) { }
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
            // The engine is gone — everything waiting on it knows that now.
        }
        finally
        {
            // Any ending of the loop fails every outstanding command, so no caller waits forever.
            foreach (var waiter in _pending.Values)
                waiter.TrySetException(new DevToolsException(EngineGone, connectionLost: true));
            _pending.Clear();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the receive loop before the socket is closed.
        _closing.Cancel();
        try
        {
            // Close and loop shutdown are each bounded to two seconds so dispose cannot hang on a
            // dead engine.
            if (_socket.State == WebSocketState.Open)
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None)
                             .WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        catch (Exception) { }
        if (_receiveLoop != null) await Task.WhenAny(_receiveLoop, Task.Delay(2000)).ConfigureAwait(false);
        _socket.Dispose();
        _closing.Dispose();
    }
}
