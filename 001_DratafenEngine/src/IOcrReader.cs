namespace Dratafen.Engine;

/// <summary>The OCR engine contract.</summary>
public interface IOcrReader
{
    /// <summary>
    /// Implementers that don't override this report the name "winocr".
    /// </summary>
    string Name => "winocr";

    /// <summary>One shot. The only member that must exist.</summary>
    Task<OcrResult> Read(StripPixels strip, CancellationToken ct);
}
