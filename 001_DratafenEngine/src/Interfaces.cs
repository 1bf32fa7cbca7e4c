using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Dratafen.Engine;

/// Time.
public interface IClock { long NowMs(); }

/// A small keyvalue store.
public interface IStore
{
    /// <summary>
    /// Null means the key has no value yet.
    /// </summary>
    string? Get(string key);
    void Set(string key, string value);
}

/// Whole caches in one stream per key.
public interface IStreamStore
{
    Stream? OpenRead(string key);
    /// <summary>
    /// The stream passed to the callback is where the whole cache for this key is written in one
    /// pass.
    /// </summary>
    void Write(string key, Action<Stream> write);
}

/// Frame reader.
public interface IFrameSource
{
    Task<StripPixels> Grab(Box box, double scale, CancellationToken ct);
}

/// The server client.
public interface IServer
{
    Task<ApiResult> Call(string method, string path, object? body, int timeoutMs, IDictionary<string, string>? headers = null);
}

/// The async online translator.
public interface ITranslator
{
    /// <summary>
    /// The tuple pairs the translation with the timing of the network call that produced it.
    /// </summary>
    Task<(TranslateResponse Answer, NetTiming Timing)> TranslateRead(
        string gameId, string text, IReadOnlyList<string> context, string? prevK, bool ocrCorrected);
}

/// The fast translator.
public interface IQuickTranslator { Task<string?> Translate(string text); }

/// The console window.
public interface ILog { void Setup(string line); void Speed(string line); }

/// What we ask of tv: a JSON text down, JSON text back up.
public interface ITvSink
{
    void Send(string json);
    /// <summary>
    /// Each event carries one JSON text sent back up by the TV.
    /// </summary>
    event Action<string>? Received;
}
