using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace CuePlayer.Core;

/// <summary>UI 스레드가 멈춰 "화면 멈춤"이 됐는지 혼자 지켜보는 감시.
/// 별도 스레드가 0.5초마다 UI 스레드에 빈 작업을 보낸다. 3초 넘게 답이 없으면 '지금 하던 일'(표시대 렌더 따위)과
/// 함께 로그에 적는다. 처음 두 번은 진단 파일(미니덤프)도 따로 스레드에서 뜬다.</summary>
public static class HangWatch
{
    [DllImport("dbghelp.dll", SetLastError = true)]
    private static extern bool MiniDumpWriteDump(nint process, uint processId, SafeFileHandle file,
        uint type, nint exception, nint user, nint callback);

    /// <summary>덤프 종류: WithHandleData + WithUnloadedModules + WithIndirectlyReferencedMemory +
    /// WithProcessThreadData + WithFullMemoryInfo + WithThreadInfo.</summary>
    private const uint DumpType = 0x4 | 0x20 | 0x40 | 0x100 | 0x800 | 0x1000;

    /// <summary>
    /// Checks run every 500 ms, so a freeze is reported somewhere between about 3.0 and 3.5 seconds
    /// after the last answer.
    /// </summary>
    private const int StallMs = 3000;

    private static int uiThread = -1;        // 시동할 때(본체가 UI 스레드에서 시동한다) 잡는다
    private static volatile Doing? doing;    // UI 스레드가 지금 맡은 일 — 표시대 렌더 따위
    private static int dumping;
    private static readonly Lock dumpGate = new();

    /// <summary>화면 멈춤 진단 파일 하나를 logs/hangs에 쓴다. 쓰기 전에 최근 네 개만 남기고 오래된 것은 지운다.
    /// 쓰지 못하면 만든 파일을 지우고 null을 돌려준다.</summary>
    private static string? WriteDump()
    {
        // The lock keeps two dump writes from running at once, and the catch turns any I/O failure
        // into a logged null return.
        using (dumpGate.EnterScope()) try
        {
            string dir = Directory.CreateDirectory(Path.Combine(AppPaths.Logs, "hangs")).FullName;
            // Only the four newest existing dumps survive the pruning, so once the new file is
            // written up to five can exist.
            foreach (var old in new DirectoryInfo(dir).GetFiles("*.dmp").OrderByDescending(f => f.CreationTimeUtc).Skip(4))
                try { old.Delete(); } catch { }
            // The name has one-second resolution, and FileMode.Create overwrites any dump with the
            // same name.
            string path = Path.Combine(dir, $"CuePlayer-hang-{DateTime.Now:yyyyMMdd-HHmmss}.dmp");
            using var fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            using var proc = Process.GetCurrentProcess();
            if (!MiniDumpWriteDump(proc.Handle, (uint)proc.Id, fs.SafeFileHandle, DumpType, 0, 0, 0))
            {
                Log.Write($"진단 파일 못 씀 (오류 {Marshal.GetLastWin32Error()})");
                // The stream must be closed before deleting, because FileShare.None keeps the file
                // locked while it is open.
                fs.Close();
                File.Delete(path);
                return null;
            }
            LastDump = path;
            return path;
        }
        catch (Exception ex)
        {
            Log.Write("진단 파일 못 씀: " + ex.Message);
            return null;
        }
    }

    /// <summary>지금까지 잡은 화면 멈춤 횟수.</summary>
    public static int Stalls => stalls;
    public static string? LastDump { get; private set; } // 마지막으로 쓴 화면 멈춤 진단 파일
    private static int stalls;

    /// <summary>화면 멈춤 로그에 덧붙일 상황 설명을 돌려준다.</summary>
    public static Func<string>? Context;

    /// <summary>시작 — UI 스레드에서 부른다. <paramref name="post"/>(SynchronizationContext.Post류)로 빈 작업을 보낸다.</summary>
    public static void Start(Action<Action> post)
    {
        // A second Start while a runner exists is ignored, and the UI thread id from the first
        // call stays.
        if (current != null) return;
        uiThread = Environment.CurrentManagedThreadId;
        current = new Runner(post);
    }

    private static Runner? current;
    /// <summary>
    /// Cancel joins the watcher thread, so Stop can block for up to one 500 ms sleep.
    /// </summary>
    public static void Stop() { var c = current; if (c == null) return; current = null; c.Cancel(); uiThread = -1; }

    /// <summary>UI 스레드가 지금 하는 일을 표시한다. 돌려받은 값을 Dispose하면 이전 표시로 돌아간다.
    /// UI 스레드가 아닌 곳에서 부르면 아무것도 하지 않는다.</summary>
    public static Scope Mark(string what)
    {
        // A default Scope has active false, so disposing it changes nothing.
        if (Environment.CurrentManagedThreadId != uiThread) return default;
        var prev = doing;
        doing = new(what, Stopwatch.GetTimestamp());
        return new(prev, true);
    }

    public static bool Dumping => Volatile.Read(in dumping) != 0;

    public readonly struct Scope : IDisposable
    {
        private readonly object? prev;
        private readonly bool active;

        internal Scope(object? prev, bool active)
        {
            this.prev = prev;
            this.active = active;
        }

        /// <summary>
        /// This restores the previous mark, so nested scopes must be disposed in reverse order or
        /// an outer mark gets overwritten.
        /// </summary>
        public void Dispose() { if (active) doing = (Doing?)prev; }
    }

    private sealed record Doing(string What, long Since);

    private sealed class Runner
    {
        private readonly Thread thread;
        private readonly Action<Action> post;
        private volatile bool cancel;
        private long answered;

        public Runner(Action<Action> post)
        {
            this.post = post;
            thread = new(Run) { IsBackground = true, Name = "CuePlayer 화면 멈춤 감시", Priority = ThreadPriority.AboveNormal };
            thread.Start();
        }

        public void Cancel() { cancel = true; thread.Join(); }

        private void Send(long n)
        {
            try
            {
                post(() =>
                {
                    // The value only ever rises, so a late callback from an older ping cannot pull
                    // it back below a newer one.
                    if (Volatile.Read(in answered) < n) Volatile.Write(ref answered, n);
                });
            }
            catch
            {
                Volatile.Write(ref answered, n); // UI 스레드가 이미 없다 — 더는 멈추어 있을 일도 없다
            }
        }

        private void Run()
        {
            long sent = 0;
            long answeredSince = 0;
            long tick = Stopwatch.GetTimestamp();
            bool wasAlive = false;
            bool wasStall = false;
            int dumps = 0;

            while (!cancel)
            {
                Thread.Sleep(500);
                if (cancel) break;

                // 감시 스레드 자신이 오래 쉬었으면(절전·큰 부하) 멈춤으로 치지 않고 기준 시각을 다시 잡는다.
                long now = Stopwatch.GetTimestamp();
                var gap = Stopwatch.GetElapsedTime(tick, now).TotalMilliseconds;
                tick = now;
                // Both counters start at 0, so the first pass counts as answered and sends ping 1.
                bool answeredNow = Volatile.Read(in answered) >= sent;
                // With a 500 ms sleep, a gap over 2500 ms means the watcher itself lost more than
                // 2 seconds.
                if (gap > 2500)
                {
                    if (wasStall) { wasStall = false; Log.Write($"화면 멈춤 판정 멈춤 (컴퓨터 절전 · 큰 부하로 감시도 {gap / 1000.0:0.0}초 쉼)"); }
                    answeredSince = now;
                    // A new ping goes out only when the last one was answered, so at most one is
                    // ever pending.
                    if (answeredNow) Send(++sent);
                    continue;
                }
                if (answeredNow)
                {
                    // Ping 0 was never sent: the UI counts as alive once a real ping was answered.
                    wasAlive = sent > 0;
                    if (wasStall)
                    {
                        wasStall = false;
                        Log.Write($"화면 멈춤 풀림 ({Stopwatch.GetElapsedTime(answeredSince).TotalSeconds:0.0}초 안에 답함)");
                    }
                    answeredSince = Stopwatch.GetTimestamp();
                    Send(++sent);
                    continue;
                }

                var waited = Stopwatch.GetElapsedTime(answeredSince).TotalMilliseconds;
                // No freeze is reported before the UI has answered once, and each freeze is logged
                // only once until it clears.
                if (!wasAlive || wasStall || waited < StallMs) continue;

                wasStall = true;
                Interlocked.Increment(ref stalls);
                var d = doing;   // 마지막으로 들어간 일
                string ctx = "";
                try { ctx = Context?.Invoke() ?? ""; } catch { }
                Log.Write($"화면 멈춤 {waited / 1000.0:0.0}초째: 하던 일 = {(d is null ? "(표시 없음)" : $"{d.What} ({Stopwatch.GetElapsedTime(d.Since).TotalSeconds:0.0}초째)")}" +
                          (ctx.Length > 0 ? " · " + ctx : ""));

                // 처음 두 번의 멈춤만, 덤프가 진행 중이 아닐 때 별도 스레드에서 진단 파일을 뜬다.
                if (dumps < 2 && Interlocked.CompareExchange(ref dumping, 1, 0) == 0)
                {
                    dumps++;
                    // The finally block clears the flag even if the dump fails, so later freezes
                    // can still take their turn.
                    new Thread(() => { try { if (WriteDump() is string p) Log.Write("화면 멈춤 진단 파일 " + Path.GetFileName(p)); } finally { Volatile.Write(ref dumping, 0); } }) { IsBackground = true, Name = "CuePlayer 진단 파일" }.Start();
                }
            }
        }
    }
}
