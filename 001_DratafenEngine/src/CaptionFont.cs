namespace Dratafen.Engine;

/// <summary>
/// The caption font. The FFmpeg face <i>is</i> the preview's face — every candidate is a
/// variable <c>.ttf</c> in <c>res/fonts/caption/</c>, compiled in (the engine holds no
/// filesystem path: <c>build.rs</c> carries them into Rust), fetched from Google Fonts and
/// verified — not a chain of fallbacks the host happens to have.
/// </summary>
public enum CaptionFont
{
    /// <summary>IBM Plex Sans Arabic — developer default (owner: "я бы взял
    /// IBM Plex Sans Arabic — он профессионален и стандартен").</summary>
    Plex,
    /// <summary>Cairo — the owner's commission: one Arabic line «ابدأ الحجز وسافر الآن؟»
    /// rode his TALLER-THAN-WIDE box (70 px at 720p) and left it by ~25 px; width AND
    /// height of its lines were 92–96% of box in the arabic_sample measurement, so the
    /// owner's chosen families are the fits. Same audition sample, glyph REALITY Plex 119
    /// px vs Tajawal 138 px — more rows on a string of similar height and width shapes
    /// into a narrow, taller coloured zone (owner's report); Tajawal's advances are wider.</summary>
    Cairo,
    /// <summary>Latin/Cyrillic coverage none of the three have — classical Arabic/Persian
    /// display.</summary>
    Tajawal,
    /// <summary>Final Arabic fallback for the owner's shift+tab cascade.</summary>
    Naskh,
}
