/*
 * Polls the status endpoint with a 6 second timeout and maps the answer to one of three states.
 */
using System;

namespace PriveRex;

public enum ServerState { Online, Unknown, Unreachable }

public record ServerStatus(ServerState State, int Players);

/// <summary>Состояние сервера; сбой запроса — Unreachable.</summary>
public static class ServerStatusClient
{
    public static readonly string Url = Endpoints.Status;

    public static async System.Threading.Tasks.Task<ServerStatus> FetchAsync()
    {
        try
        {
            using var cts = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(6));
            string body = await Net.Http.GetStringAsync(Url, cts.Token);
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;
            bool online = root.TryGetProperty("online", out var on) && on.ValueKind == System.Text.Json.JsonValueKind.True;
            // Players are read only when online is JSON true; otherwise the count is 0.
            int players = online && root.TryGetProperty("players", out var p) && p.TryGetInt32(out var n) ? n : 0;
            // Unknown means the server answered without reporting online. Timeouts, bad JSON or a
            // non-object root all throw and become Unreachable.
            return new ServerStatus(online ? ServerState.Online : ServerState.Unknown, players);
        }
        catch
        {
            return new ServerStatus(ServerState.Unreachable, 0);
        }
    }
}
