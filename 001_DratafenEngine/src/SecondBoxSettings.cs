using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dratafen.Engine
{
    /// <summary>
    /// Per-game Second-box configuration: shown or hidden, position, size and
    /// opacity. It reads and writes only its own key through
    /// <see cref="IStore"/>, so tests can stub the store.
    /// </summary>
    /// <remarks>
    /// Persisted per game under `box2_&lt;gameId&gt;` (see <see cref="Load"/> and
    /// <see cref="Save"/>) and serialized with <see cref="ApiJson.Encode{T}"/>.
    ///
    /// `Opacity` defaults to <see cref="DefaultOpacity"/>, which is
    /// <see cref="RemoteDefaultOpacity"/> when the host has installed one and
    /// <see cref="BuiltInOpacity"/> otherwise. An opacity the user has chosen
    /// (<see cref="OpacityChosen"/> == true) is never overridden by that
    /// default.
    ///
    /// Box defaults to `{x:0.64,y:0.06,w:0.32,h:0.10}`, a thin strip at the
    /// top right.
    /// </remarks>
    public sealed record SecondBoxSettings
    {
        /// <summary>
        /// The built-in default opacity, used when no remote default is
        /// installed.
        /// </summary>
        public const double BuiltInOpacity = 0.75;

        /// <summary>
        /// The remote default opacity, pushed in by the host.
        /// <see cref="DefaultOpacity"/> resolves it; <see cref="Load"/>
        /// applies it to any restored record whose
        /// <see cref="OpacityChosen"/> is not true.
        /// </summary>
        public static double? RemoteDefaultOpacity { get; set; }

        /// <summary>
        /// The effective default opacity: <see cref="RemoteDefaultOpacity"/>
        /// when one is installed, else <see cref="BuiltInOpacity"/>.
        /// </summary>
        public static double DefaultOpacity
        {
            // Read on every access rather than captured once, so a remote default installed after
            // startup affects new instances and later loads.
            get { return RemoteDefaultOpacity ?? BuiltInOpacity; }
        }

        /// <summary>
        /// Whether the second box is currently shown. Off by default.
        /// </summary>
        [JsonPropertyName("on")]
        public bool On { get; set; } = false;

        /// <summary>
        /// The box rectangle as fractions of the overlay: x/y the top-left
        /// placement, w/h the width and height.
        /// </summary>
        [JsonPropertyName("box")]
        public Box Box { get; set; } = new Box(0.64, 0.06, 0.32, 0.1);

        /// <summary>
        /// A size multiplier; 1 keeps the original size (the default).
        /// </summary>
        [JsonPropertyName("sizeScale")]
        public double SizeScale { get; set; } = 1;

        /// <summary>
        /// Box opacity (0..1). Defaults to <see cref="DefaultOpacity"/>; see
        /// <see cref="OpacityChosen"/> and <see cref="Load"/> for when a
        /// restored value is kept.
        /// </summary>
        [JsonPropertyName("opacity")]
        public double Opacity { get; set; } = DefaultOpacity;

        /// <summary>
        /// Whether the user has explicitly set this box's opacity.
        /// </summary>
        /// <remarks>
        /// Nullable so that a record stored without this member (null) can be
        /// told apart from one that stored an explicit `false`. In both cases
        /// <see cref="Load"/> applies <see cref="DefaultOpacity"/>; only `true`
        /// keeps the stored opacity.
        /// </remarks>
        [JsonPropertyName("opacityChosen")]
        public bool? OpacityChosen { get; set; } = null;

        /// <summary>
        /// The key depends only on gameId, so each game has exactly one record; an empty gameId
        /// still forms a key and is not treated like null.
        /// </summary>
        private static string Key(string gameId) { return "box2_" + gameId; }

        /// <summary>
        /// Restores the record for <paramref name="gameId"/>. A missing or
        /// garbled value yields a fresh default. `gameId` null also yields
        /// the default, without a store lookup.
        /// </summary>
        public static SecondBoxSettings Load(IStore store, string gameId)
        {
            // Checked before building the key so a null gameId never reaches the store.
            if (gameId == null) { return new SecondBoxSettings(); }
            string json = store.Get(Key(gameId));
            // A store without the key returns null here, which is the normal first-run case rather
            // than an error.
            if (json == null) { return new SecondBoxSettings(); }

            SecondBoxSettings loaded = null;
            try
            {
                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    JsonElement root = document.RootElement;
                    // Every member except opacityChosen must be present with the right JSON kind,
                    // or the whole record is dropped and a fresh default is returned; one wrong
                    // type in the stored value never yields a half-filled record.
                    if (root.ValueKind == JsonValueKind.Object
                        && root.TryGetProperty("on", out JsonElement onElement)
                        && (onElement.ValueKind == JsonValueKind.True || onElement.ValueKind == JsonValueKind.False)
                        && root.TryGetProperty("box", out JsonElement boxElement)
                        && boxElement.ValueKind == JsonValueKind.Object
                        && boxElement.TryGetProperty("x", out JsonElement xElement) && xElement.ValueKind == JsonValueKind.Number
                        && boxElement.TryGetProperty("y", out JsonElement yElement) && yElement.ValueKind == JsonValueKind.Number
                        && boxElement.TryGetProperty("w", out JsonElement wElement) && wElement.ValueKind == JsonValueKind.Number
                        && boxElement.TryGetProperty("h", out JsonElement hElement) && hElement.ValueKind == JsonValueKind.Number
                        && root.TryGetProperty("sizeScale", out JsonElement scaleElement) && scaleElement.ValueKind == JsonValueKind.Number
                        && root.TryGetProperty("opacity", out JsonElement opacityElement) && opacityElement.ValueKind == JsonValueKind.Number)
                    {
                        // Only an actual JSON true/false is honored; an absent
                        // or non-bool value becomes `null`.
                        bool? opacityChosen = null;
                        if (root.TryGetProperty("opacityChosen", out JsonElement chosenElement)
                            && (chosenElement.ValueKind == JsonValueKind.True || chosenElement.ValueKind == JsonValueKind.False))
                        {
                            // Only a literal true or false is accepted; a string such as "true"
                            // leaves the flag null, so the default opacity then applies.
                            opacityChosen = chosenElement.GetBoolean();
                        }
                        loaded = new SecondBoxSettings
                        {
                            On = onElement.GetBoolean(),
                            Box = new Box(xElement.GetDouble(), yElement.GetDouble(), wElement.GetDouble(), hElement.GetDouble()),
                            SizeScale = scaleElement.GetDouble(),
                            Opacity = opacityElement.GetDouble(),
                            OpacityChosen = opacityChosen,
                        };
                    }
                }
            }
            catch (JsonException)
            {
                loaded = null;
            }

            if (loaded == null) { return new SecondBoxSettings(); }

            // The default opacity must not override an explicit choice but
            // does apply when the record never expressed one:
            //   (a) `true` → the stored opacity wins.
            //   (b) `null` (record stored without the flag) → default applies.
            //   (c) `false` (nothing chosen) → default applies.
            if (loaded.OpacityChosen != true)
            {
                // A new instance takes DefaultOpacity at construction, but a restored one still
                // carries its stored value, so it is reset here. Later changes to
                // RemoteDefaultOpacity therefore reach every box whose user never chose an
                // opacity, on its next load.
                loaded.Opacity = DefaultOpacity;
            }
            return loaded;
        }

        /// <summary>
        /// Persists the record under its per-game key. `gameId` null → a
        /// no-op, since there is no key to write to.
        /// </summary>
        public void Save(IStore store, string gameId)
        {
            if (gameId == null) { return; }
            // The whole record, including the current Opacity and OpacityChosen, is written each
            // time; a later Load still resets Opacity unless OpacityChosen is true.
            store.Set(Key(gameId), ApiJson.Encode(this));
        }
    }
}
