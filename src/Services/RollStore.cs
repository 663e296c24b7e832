using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RaldaVik.Data;
using SkiaSharp;

namespace RaldaVik.Services;

/// <summary>한 컷.</summary>
public sealed class RollFrame {
    public string Source { get; set; } = "";
    public string Output { get; set; } = "";
    /// <summary>ThumbDir 기준 파일명.</summary>
    public string Thumb { get; set; } = "";
    public DateTime? Taken { get; set; }
    public long Bytes { get; set; }
}

/// <summary>일괄 변환 한 번. Look은 적용 당시 처방 설정.</summary>
public sealed class RollRecord {
    public string Id { get; set; } = "";
    public DateTime Developed { get; set; }
    public string PresetId { get; set; } = "";
    public string FilmName { get; set; } = "";
    public bool Analog { get; set; }
    public string Folder { get; set; } = "";
    public AdjustmentState Look { get; set; } = new();
    public List<RollFrame> Frames { get; set; } = [];

    /// <summary>정렬 기준 시각. 가장 이른 촬영일시, 촬영일시가 있는 컷이 없으면 처리 시각.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DateTime TakenOrDeveloped => Frames.Where(f => f.Taken.HasValue).Select(f => f.Taken!.Value)
        .DefaultIfEmpty(Developed).Min();
}

/// <summary>
/// 일괄 변환 이력. 사진에는 아무것도 쓰지 않고 앱 데이터 폴더에 메타데이터 + 소형 미리보기 jpg만 둔다.
/// 변경은 읽고-수정하고-쓰는 한 번의 잠금 안에서 수행한다.
/// </summary>
public sealed class RollStore {
    public const int ThumbEdge = 360;
    /// <summary>저장 폴더가 무한히 늘어나지 않도록 유지할 최대 기록 수.</summary>
    private const int MaxRolls = 500;

    public string ThumbDir { get; }
    private readonly string _file;
    private readonly Mutex _mutex;

    public RollStore(string dataDir) {
        string rollsDir = Path.Combine(dataDir, "rolls");
        ThumbDir = Path.Combine(rollsDir, "thumbs");
        Directory.CreateDirectory(ThumbDir);
        _file = Path.Combine(rollsDir, "rolls.json");
        // Same naming scheme as the settings mutex: every process using this rolls.json shares one
        // mutex.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_file.ToLowerInvariant()))).Substring(0, 16);
        _mutex = new Mutex(false, "Local\\RaldaVik.rolls." + key);
    }

    /// <summary>시각 + 6자 무작위 접미사. 같은 초에 변환이 겹쳐도 합치지 않는다.</summary>
    public static string NewId() => $"{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N")[..6]}";

    public List<RollRecord> Load() {
        // A lock timeout returns an empty list, the same as having no file.
        if (!Lock()) return [];
        try { return Read(); } finally { _mutex.ReleaseMutex(); }
    }

    public void Add(RollRecord roll) => Change(list => {
        list.Insert(0, roll);
        // Newest first, so records past MaxRolls are the oldest. ToList copies them before
        // removal, because removing while enumerating throws.
        foreach (RollRecord old in list.Skip(MaxRolls).ToList()) {
            list.Remove(old);
            DeleteThumbs(old); // 원본은 사용자 폴더에 두었으므로 건드리지 않고 데이터 폴더만 정리한다.
        }
    });

    public void Remove(string id) => Change(list => {
        // Removes every record with this id, not just the first.
        foreach (RollRecord r in list.Where(r => r.Id == id).ToList()) { list.Remove(r); DeleteThumbs(r); }
    });

    /// <summary>긴 변을 ThumbEdge 이하로 줄인 JPEG 미리보기를 ThumbDir에 저장하고 파일명을 돌려준다.</summary>
    public string SaveThumb(string rollId, int index, SKBitmap print) {
        string name = $"{rollId}_{index}.jpg";
        // Capped at 1 so small images are never enlarged. Example: 4000x3000 gives 0.09, so
        // 360x270.
        float scale = Math.Min(1f, (float)ThumbEdge / Math.Max(print.Width, print.Height));
        // Max(1, ...) keeps a very thin image from getting a zero dimension.
        var info = new SKImageInfo(Math.Max(1, (int)(print.Width * scale)), Math.Max(1, (int)(print.Height * scale)),
            SKColorType.Bgra8888, SKAlphaType.Premul);
        using SKBitmap? small = print.Resize(info, new SKSamplingOptions(SKCubicResampler.Mitchell));
        using SKImage image = SKImage.FromBitmap(small ?? print);
        using SKData data = image.Encode(SKEncodedImageFormat.Jpeg, 82);
        using FileStream fs = File.Create(Path.Combine(ThumbDir, name));
        data.SaveTo(fs);
        return name;
    }

    public string ThumbPath(RollFrame f) => Path.Combine(ThumbDir, f.Thumb);

    private void Change(Action<List<RollRecord>> edit) {
        if (!Lock()) return;
        try {
            // Read, edit and write happen in one mutex hold, so concurrent changes from other
            // processes are not lost.
            List<RollRecord> list = Read(throwOnError: true);
            edit(list);
            string tmp = $"{_file}.{Environment.ProcessId}.tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(list, JsonOpts));
            File.Move(tmp, _file, true);
        } catch { /* best-effort*/ } finally { _mutex.ReleaseMutex(); }
    }
    private List<RollRecord> Read(bool throwOnError = false) {
        try {
            return File.Exists(_file) ? JsonSerializer.Deserialize<List<RollRecord>>(File.ReadAllText(_file), JsonOpts) ?? [] : [];
        } catch when (!throwOnError) {
            return [];
        }
    }
    private void DeleteThumbs(RollRecord r) {
        // Each delete fails on its own, so one locked file does not stop the rest.
        foreach (RollFrame f in r.Frames) try { if (f.Thumb.Length > 0) File.Delete(Path.Combine(ThumbDir, f.Thumb)); } catch { }
    }
    private bool Lock() { try { return _mutex.WaitOne(2000); } catch (AbandonedMutexException) { return true; } }

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
}
