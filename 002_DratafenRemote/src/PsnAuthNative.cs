namespace Dratafen.Remote;

/// The half of PsnAuth that asks Core.
public static unsafe partial class PsnAuth {
    /// The form body of the token request for an authorization code; null when Core refuses the code.
    public static string? TokenBody(string code) {
        var buf = new byte[4096];
        fixed (byte* c = Native.Utf8Z(code))
        fixed (byte* o = buf) {
            if (Native.p0_psn_token_body(c, o, (nuint)buf.Length) != Native.P0_OK) return null;
            return Native.FixedStr(o, buf.Length);
        }
    }

    /// The 8-byte account id of a PSN user id; null when Core refuses the id.
    public static byte[]? AccountIdFromUserId(string userId) {
        var id = new byte[8];
        fixed (byte* u = Native.Utf8Z(userId))
        fixed (byte* o = id)
            return Native.p0_psn_account_id_from_user_id(u, o) == Native.P0_OK ? id : null;
    }
}
