namespace Dratafen.Remote;

internal static unsafe partial class Native {
    /// Sizes and offsets as p0core reports them (p0win_layout), in ManagedLayout's order.
    internal static int[] NativeLayout() {
        var buf = new int[128];
        int n;
        fixed (int* p = buf) n = p0win_layout(p, buf.Length);
        return buf[..Math.Clamp(n, 0, buf.Length)];
    }
}
