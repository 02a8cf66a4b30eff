using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using CuePlayer.Core;
using CuePlayer.Core.Cloud;

namespace CuePlayer.Core.Tests;

/// <summary>
/// The cloud stand-in (stubs/cloud) started as a program of its own on a loopback port, and the
/// program pointed at it the only way it allows: its test-server switch and the draririaBase setting.
/// </summary>
sealed class CloudStandIn : IDisposable
{
    static readonly HttpClient Http = new();
    readonly Process process;
    public Uri Base { get; }
    public int Port => Base.Port;

    public CloudStandIn(int port = 0)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CloudStandIn.dll"));
        start.ArgumentList.Add(port.ToString());
        process = Process.Start(start)!;
        Base = new Uri(process.StandardOutput.ReadLine() ?? throw new InvalidOperationException(process.StandardError.ReadToEnd()));
        DrariRiaHttp.AllowTestServer = true;
        SettingsStore.Shared.Set("draririaBase", Base.ToString().TrimEnd('/'));
    }

    /// <summary>A test's own call to the stand-in.</summary>
    public JsonNode? Post(string path, object body)
    {
        using var resp = Http.PostAsJsonAsync(new Uri(Base, path), body).GetAwaiter().GetResult();
        return JsonNode.Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    public JsonNode? Get(string path) =>
        JsonNode.Parse(Http.GetStringAsync(new Uri(Base, path)).GetAwaiter().GetResult());

    /// <summary>An account with the voice balance and packs the test grants; returns its token.</summary>
    public string Grant(int balance, params string[] packs) =>
        (string)Post("/stand-in/grant", new { balance, packs })!["token"]!;

    public void Dispose()
    {
        try { process.Kill(true); process.WaitForExit(); } catch { }
        process.Dispose();
    }
}
