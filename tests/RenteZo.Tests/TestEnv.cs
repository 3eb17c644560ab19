using System.Threading;
using RenteZo.Im;
using Xunit;

namespace RenteZo.Tests;

/// <summary>Shared fixtures: fresh user ids, signing in to the SDK stand-in, waiting for an event.</summary>
public static class TestEnv
{
    static int _seq;

    /// <summary>A user id no other test uses.</summary>
    public static string NewUserId(string prefix = "u") =>
        $"{prefix}{Environment.ProcessId}x{Interlocked.Increment(ref _seq)}";

    /// <summary>Signs in through IMService (a new user when none is given) and returns the user id.</summary>
    public static async Task<string> SignInAsync(string? userId = null)
    {
        userId ??= NewUserId();
        Assert.True(await IMService.Shared.LoginAsync(userId, "token-" + userId));
        return userId;
    }

    /// <summary>Waits up to five seconds for a task an event handler completes.</summary>
    public static Task<T> Within<T>(TaskCompletionSource<T> tcs) => tcs.Task.WaitAsync(TimeSpan.FromSeconds(5));

    public static TaskCompletionSource<T> Tcs<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
