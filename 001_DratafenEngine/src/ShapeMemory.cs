using System.Collections.Generic;
using System.Text.Json;

namespace Dratafen.Engine;

/// <summary>
/// Store for learned subtitle-position memory.
///
/// <list type="bullet">
///   <item><description>Write once, only when the shape is READY (stable enough to seed).</description></item>
///   <item><description>Purgable by bumping the key prefix.</description></item>
/// </list>
/// </summary>
public sealed class ShapeMemory
{
    private readonly IStore _store;

    /// <summary>Index of all game-ids that have saved shape memory (for full purge).</summary>
    public const string GamesKey = "shape_style_v2_games";

    public ShapeMemory(IStore store) => _store = store;

    /// <summary>Store key for a game's shape memory (prefix is the v2 purge escape hatch).</summary>
    public static string Key(string gameId) => "shape_style_v2_" + gameId;

    /// <summary>
    /// Load the saved shape for a game.
    /// Returns <c>null</c> on cold memory or corrupt data.
    /// </summary>
    public SubtitleShape.Saved? Load(string gameId)
    {
        // Any read or parse failure reads as cold memory, so a corrupt row never stops the overlay
        // from starting.
        try
        {
            var json = _store.Get(Key(gameId));
            return json != null ? SubtitleShape.Saved.FromJson(json) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Save the current shape for a game.
    /// Should only be called when the shape is ready (stable enough to be a good seed).
    /// </summary>
    public void Save(string gameId, SubtitleShape.Saved s)
    {
        _store.Set(Key(gameId), s.ToJson());
        // The index only grows here, and Forget leaves it alone, so it may name games whose key is
        // already blank; ForgetAll only blanks keys, so extra entries do no harm.
        var games = Games();
        // The membership check keeps each game id in the index once and skips the index write when
        // nothing changed.
        if (!games.Contains(gameId))
        {
            games.Add(gameId);
            _store.Set(GamesKey, ApiJson.Encode(games));
        }
    }

    private List<string> Games()
    {
        try
        {
            var json = _store.Get(GamesKey);
            // A missing, null or unreadable index reads as empty, so Save starts a fresh index
            // rather than failing.
            return json is null
                ? new List<string>()
                : JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
        }
        catch { return new List<string>(); }
    }

    /// <summary>
    /// Forget the learned shape for a game -- the escape hatch for a stale view.
    /// </summary>
    public void Forget(string gameId)
    {
        // Only the per-game key is blanked; the game stays in the index.
        _store.Set(Key(gameId), null);
    }

    // -- Server-backed shape memory ----------------------------------
    // Stores the GameShape fetched from the API, distinct
    // from the local learned SubtitleShape memory.

    /// <summary>Store key for a game's server-backed shape memory row.</summary>
    public static string ServerKey(string gameId) => "shape_server_v1_" + gameId;

    /// <summary>Load the server-fetched shape for a game. Returns null on cold/corrupt.</summary>
    public GameShape? ServerShape(string gameId)
    {
        try
        {
            var json = _store.Get(ServerKey(gameId));
            return json != null ? ApiJson.Decode<GameShape>(json) : null;
        }
        catch { return null; }
    }

    /// <summary>Persist the server-fetched shape for a game. Null clears it.</summary>
    public void SetServerShape(string gameId, GameShape? s)
    {
        // Passing null writes a cleared row, so ServerShape then returns null and StartingSeed
        // falls back to the built-in seed.
        _store.Set(ServerKey(gameId), s == null ? null! : ApiJson.Encode(s));
    }

    // -- Starting-state resolution ------------------------------------

    /// <summary>
    /// The starting SubtitleShape for a game, resolved in priority order:
    /// server seed > bundled default (built-in seed).
    /// Returns the shape + a short human label naming which source won, or null if
    /// nothing is known.
    /// </summary>
    public (SubtitleShape.Saved shape, string label)? StartingSeed(string gameId)
    {
        // A server row that exists but carries no seed falls through to the built-in seed rather
        // than ending the lookup.
        var server = ServerShape(gameId)?.Seed;
        if (server != null) return (server, "the server's subtitle place");
        var builtIn = SubtitleSeeds.Saved(gameId);
        if (builtIn != null) return (builtIn, "the built-in subtitle place");
        return null;
    }

    /// <summary>Purge all locally learned subtitle-shape memory.</summary>
    public void ForgetAll()
    {
        // Walk the game index so we can blank each per-game key; also clear the index.
        foreach (var id in Games())
            _store.Set(Key(id), null);
        // Clearing the index last means a failure partway through still leaves the index naming
        // every game, so a later call can finish the purge.
        _store.Set(GamesKey, null);
        // Server shape memory is keyed separately and is not cleared here.
    }
}
