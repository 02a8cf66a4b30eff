using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CuePlayer.Core;

/// <summary>
/// 설정 저장소 — 이름마다 JSON 값 하나, <see cref="AppPaths.Settings"/>에 통째로 쓴다.
/// null로 저장한 것과 저장한 적 없는 것은 다르다(<see cref="Contains"/>).
/// </summary>
public sealed class SettingsStore
{
    /// <summary>코어가 쓰는 모든 JSON 파일의 공통 옵션.</summary>
    public static JsonSerializerOptions Json { get; } = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    static SettingsStore? shared;
    static readonly Lock sharedGate = new();

    /// <summary>앱 전체가 함께 쓰는 저장소 — 처음 부를 때 그때의 데이터 폴더에서 연다.</summary>
    public static SettingsStore Shared
    {
        get { lock (sharedGate) return shared ??= new SettingsStore(AppPaths.Settings); }
    }

    readonly string path;
    readonly Lock gate = new();
    readonly Dictionary<string, JsonNode?> values;

    public SettingsStore(string path)
    {
        this.path = path;
        values = new(StringComparer.Ordinal);
        try
        {
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject root)
                foreach (var (k, v) in root) values[k] = v?.DeepClone();
        }
        catch (Exception e) { Log.Write("설정 파일을 못 읽음: " + e.Message); }
    }

    /// <summary>저장된 값, 없거나 읽을 수 없으면 fallback.</summary>
    public T Get<T>(string key, T fallback = default!)
    {
        lock (gate)
        {
            if (!values.TryGetValue(key, out var node)) return fallback;
            if (node is null) return default!;
            try { return node.Deserialize<T>(Json) ?? fallback; }
            catch { return fallback; }
        }
    }

    public void Set<T>(string key, T value)
    {
        lock (gate)
        {
            values[key] = value is null ? null : JsonSerializer.SerializeToNode(value, Json);
            Save();
        }
    }

    public bool Contains(string key)
    {
        lock (gate) return values.ContainsKey(key);
    }

    public void Remove(string key)
    {
        lock (gate)
        {
            if (values.Remove(key)) Save();
        }
    }

    void Save()
    {
        var root = new JsonObject();
        foreach (var (k, v) in values) root[k] = v?.DeepClone();
        try { AtomicFile.WriteAllText(path, root.ToJsonString(Json)); }
        catch (Exception e) { Log.Write("설정 저장 실패: " + e.Message); }
    }
}
