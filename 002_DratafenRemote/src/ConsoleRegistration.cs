using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Dratafen.Remote;

/// <summary>What a pairing ended with; the console only with <see cref="RegistrationOutcome.Success"/>.</summary>
public sealed record RegistrationResult(RegistrationOutcome Outcome, RegisteredConsole? Console);

/// <summary>Pairing with a console over the native registration (<c>p0_regist_*</c>), with the PIN it shows.</summary>
public static class ConsoleRegistration
{
    /// <summary>The console's 8-digit PIN, or null for anything else.</summary>
    public static uint? ParsePin(string text)
    {
        var s = text.Trim();
        return s.Length == 8 && s.All(char.IsAsciiDigit) ? uint.Parse(s) : null;
    }

    sealed class Attempt
    {
        public readonly TaskCompletionSource<RegistrationResult> Done =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static unsafe void OnResult(int outcome, Native.P0RegisteredHost* host, nint user)
    {
        try
        {
            if (user == 0 || GCHandle.FromIntPtr(user).Target is not Attempt a) return;
            var o = (RegistrationOutcome)outcome;
            a.Done.TrySetResult(new RegistrationResult(o,
                o == RegistrationOutcome.Success && host != null ? RegisteredConsole.From(host) : null));
        }
        catch
        {
            // Never unwind into native code.
        }
    }

    static unsafe nint Start(string host, bool ps5, byte[] accountId, uint pin, bool broadcast, GCHandle self)
    {
        int err = 0;
        nint handle;
        fixed (byte* h = Native.Utf8Z(host))
        fixed (byte* acc = accountId)
            handle = Native.p0_regist_start(h, (byte)(broadcast ? 1 : 0), (byte)(ps5 ? 1 : 0), acc, pin,
                &OnResult, GCHandle.ToIntPtr(self), &err);
        if (handle == 0)
        {
            self.Free();
            throw new RemoteError(err != 0 ? err : Native.P0_ERR_INVALID_ARG, "p0_regist_start");
        }
        return handle;
    }

    /// <summary>
    /// Registers with the console at <paramref name="host"/>; cancelling asks the core to stop, and the
    /// result then says <see cref="RegistrationOutcome.Canceled"/>.
    /// </summary>
    public static async Task<RegistrationResult> RunAsync(string host, bool ps5, byte[] accountId, uint pin,
        bool broadcast, CancellationToken ct)
    {
        RemoteCore.RequireInit();
        if (accountId.Length != 8) throw new RemoteError(Native.P0_ERR_INVALID_ARG, "account id is not 8 bytes");
        var attempt = new Attempt();
        var self = GCHandle.Alloc(attempt);
        nint handle = Start(host, ps5, accountId, pin, broadcast, self);
        try
        {
            using (ct.Register(() => Native.p0_regist_cancel(handle)))
                return await attempt.Done.Task.ConfigureAwait(false);
        }
        finally
        {
            // Free joins the core's thread, so no callback can come after it.
            Native.p0_regist_free(handle);
            self.Free();
        }
    }
}
