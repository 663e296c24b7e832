/*
 * Keeps the app's settings in memory and persists them to settings.json in the data folder,
 * sharing that file with other processes that use the same folder. Fields are split into shared
 * groups that are compared as JSON slices. Load records a per-group baseline. Snapshot marks
 * groups that differ from it as unwritten. Write, under a named mutex, takes the disk's values for
 * the groups this process did not change and keeps its own for the rest. RefreshShared pulls other
 * processes' edits into Data, but only for groups untouched here.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RaldaVik.Data;
using SkiaSharp;

namespace RaldaVik.Services;

public sealed class AppSettingsData {
    public bool DateStampEnabled { get; set; }
    public bool TimeStampEnabled { get; set; }
    public bool FilmStampEnabled { get; set; }
    public bool RaldaVikStampEnabled { get; set; }
    public bool CustomTextEnabled { get; set; }
    public string CustomText { get; set; } = "";
    public bool LogoEnabled { get; set; }
    public string? LogoPath { get; set; }
    /// <summary>
    /// Defaults to the first palette entry, Amber.
    /// </summary>
    public uint StampColorArgb { get; set; } = 0xFFFF8C00;
    public bool KeepCameraInfo { get; set; }
    public string PhotographerName { get; set; } = "";
    public string ExportFormat { get; set; } = "JPEG";
    public int JpegQuality { get; set; } = 95;
    public string? LastExportFolder { get; set; }
    public string? LastPhotoPath { get; set; }
    public string LastPresetId { get; set; } = "usa_wc200";
    public int LastRotationDeg { get; set; }
    public List<string> FavoritePresetIds { get; set; } = [];
    public List<string> RecentPresetIds { get; set; } = [];
    public bool ShowModeCompare { get; set; } = true;
    public bool ShowFilmPanel { get; set; } = true;
    public List<SavedLook> SavedLooks { get; set; } = [];
    public AdjustmentState LastAdjustments { get; set; } = new();
    public bool AnalogMode { get; set; }
    public bool DevProPreview { get; set; }
    public string? UnlockCode { get; set; }
    public string? UnlockMachineId { get; set; }
}

public static class StampColorPalette {
    public static readonly IReadOnlyList<(string Name, uint Argb, string Hex)> Options =
        [("Amber", 0xFFFF8C00, "#FF8C00"), ("Red", 0xFFFF3B30, "#FF3B30"), ("White", 0xFFFFFFFF, "#FFFFFF"),
         ("Black", 0xFF000000, "#000000"), ("Yellow", 0xFFFFD60A, "#FFD60A"), ("Cyan", 0xFF00C8D4, "#00C8D4"),
         ("Green", 0xFF39D353, "#39D353")];
}

/// <summary>
/// 현재 프로세스가 변경하지 않은 필드는 저장 직전 settings.json의 최신 값을 씌워 프로세스끼리 덮어쓰지 않는다.
/// 같은 필드는 마지막 저장이 이긴다.
/// </summary>
public sealed class AppSettingsService {
    // 프로세스 내 쓰기 순서 보장용 락.
    private readonly object _writeLock = new();
    /// <summary>
    /// Per group, the JSON slice last loaded, refreshed from disk or snapshotted; a slice that
    /// differs from it means a local edit.
    /// </summary>
    private readonly string[] _baseline = new string[SharedGroups.Length];
    private readonly bool[] _unwritten = new bool[SharedGroups.Length]; // 디스크에 아직 못 쓴 그룹
    private readonly object _pendingLock = new(); // Save <-> 쓰기 스레드의 changed/_unwritten 접근
    private readonly string _settingsFile;
    private readonly string _tempFile;
    private readonly Mutex _fileMutex;
    /// <summary>
    /// _saveVersion is handed out per Save call. _writtenVersion is the last version that reached
    /// the file, so an older queued write can be dropped.
    /// </summary>
    private long _saveVersion, _writtenVersion;

    public string DataDir { get; }
    public AppSettingsData Data { get; private set; } = new();

    /// <summary>
    /// Falls back to a RaldaVik folder under Pictures when no folder was remembered or the
    /// remembered one no longer exists.
    /// </summary>
    public string DefaultExportFolder =>
        string.IsNullOrWhiteSpace(Data.LastExportFolder) || !Directory.Exists(Data.LastExportFolder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "RaldaVik")
            : Data.LastExportFolder!;

    // 디스크 JSON과 공통 필드 이름으로 대조한다.
    private static readonly string[][] SharedGroups = [
        ["DateStampEnabled", "TimeStampEnabled", "FilmStampEnabled", "RaldaVikStampEnabled", "CustomTextEnabled",
         "CustomText", "LogoEnabled", "LogoPath", "StampColorArgb", "KeepCameraInfo", "PhotographerName",
         "ExportFormat", "JpegQuality", "LastExportFolder"],
        ["FavoritePresetIds"],
        ["RecentPresetIds"],
        ["SavedLooks"],
        ["UnlockCode", "UnlockMachineId"],
        ["DevProPreview"]];
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public AppSettingsService() {
        string dataDir = AppPaths.DataDir;
        Directory.CreateDirectory(dataDir);
        DataDir = dataDir;
        _settingsFile = Path.Combine(dataDir, "settings.json");
        // 프로세스 간 임시 파일 충돌 방지용 고유명
        _tempFile = $"{_settingsFile}.{Environment.ProcessId}.tmp";
        // 이 데이터 폴더를 쓰는 모든 프로세스가 쓰기를 직렬화하는 공유 뮤텍스.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_settingsFile.ToLowerInvariant()))).Substring(0, 16);
        _fileMutex = new Mutex(false, "Local\\RaldaVik.settings." + key);
        Load();
    }

    public void Load() {
        try {
            if (File.Exists(_settingsFile)) {
                string json = File.ReadAllText(_settingsFile);
                // A file holding JSON null yields fresh defaults.
                Data = JsonSerializer.Deserialize<AppSettingsData>(json, JsonOpts) ?? new AppSettingsData();
                // Explicit nulls in the JSON would leave these collections null, so they are reset
                // to empty.
                Data.FavoritePresetIds ??= [];
                Data.RecentPresetIds ??= [];
                Data.SavedLooks ??= [];
                Data.LastAdjustments ??= new();
            }
        } catch {
            // Any read or parse failure drops to defaults rather than throwing out of the
            // constructor.
            Data = new AppSettingsData();
        }
        JsonObject mine = ToJson(Data); // 디스크 상태를 기준선으로 삼아 내 변경분만 추적한다.
        for (int g = 0; g < SharedGroups.Length; g++) _baseline[g] = GroupJson(mine, g);
    }
    private static JsonObject ToJson(AppSettingsData data) => (JsonObject)JsonSerializer.SerializeToNode(data, JsonOpts)!;
    private static string GroupJson(JsonObject? from, int group) {
        var slice = new JsonObject();
        // Names missing from the source become null, so a slice always has every name in the
        // group. For example, the unlock group slices to
        // {"UnlockCode":null,"UnlockMachineId":null} when both are absent.
        foreach (string name in SharedGroups[group]) slice[name] = from?[name]?.DeepClone();
        return slice.ToJsonString();
    }
    private JsonObject? ReadDisk() {
        try {
            return File.Exists(_settingsFile) ? JsonNode.Parse(File.ReadAllText(_settingsFile)) as JsonObject : null;
        } catch { return null; }
    }
    private bool LockFile() {
        // Waits at most 2 seconds. An abandoned mutex still passes ownership to this thread, so
        // that case counts as acquired.
        try { return _fileMutex.WaitOne(2000); } catch (AbandonedMutexException) { return true; }
    }
    /// <summary>
    /// 이 프로세스가 마지막으로 읽은 뒤 다른 프로세스(또는 과거 실행)가 바꾼 공유 필드를 현재 Data에 반영하고 변경 여부를 돌려준다.
    /// </summary>
    public bool RefreshShared() {
        if (!LockFile()) return false;
        // The mutex is held only while the file is read; parsing and merging happen after it is
        // released.
        JsonObject? disk; try { disk = ReadDisk(); } finally { _fileMutex.ReleaseMutex(); }
        if (disk is null) return false;
        AppSettingsData? parsed;
        try { parsed = disk.Deserialize<AppSettingsData>(JsonOpts); } catch { return false; }
        if (parsed is null) return false;

        // 이 프로세스만의 변경분은 보존한다(저장 전까지는 파일이 옛값을 돌려줌).
        JsonObject mine = ToJson(Data);
        bool changed = false;
        for (int g = 0; g < SharedGroups.Length; g++) {
            string diskGroup = GroupJson(disk, g);
            // A group is still local if it differs from the baseline or if a snapshot of it has
            // not been written yet.
            bool mineChanged = GroupJson(mine, g) != _baseline[g] || _unwritten[g];
            // Disk wins only for groups untouched here since the baseline. Local edits win until
            // they are written.
            if (!mineChanged && diskGroup != GroupJson(mine, g)) {
                foreach (string name in SharedGroups[g]) {
                    // Copies property by property from the parsed disk data, so groups that are
                    // not taken keep their in-memory values.
                    var prop = typeof(AppSettingsData).GetProperty(name)!;
                    prop.SetValue(Data, prop.GetValue(parsed));
                }
                // Moves the baseline to the disk value, so the adopted value does not count as a
                // local edit on the next Snapshot.
                _baseline[g] = diskGroup;
                changed = true;
            }
        }
        // deserialize 실패 등으로 null이 된 필드만 복구한다. 전체 기본값을 다시 만들지 않는다.
        Data.FavoritePresetIds ??= [];
        Data.RecentPresetIds ??= [];
        Data.SavedLooks ??= [];
        return changed;
    }
    public void Save() {
        (JsonObject json, bool[] changed) = Snapshot();
        // The version is taken on the calling thread before the write is queued, so later Save
        // calls always carry higher numbers.
        long version = Interlocked.Increment(ref _saveVersion); // 호출 스레드가 순서대로 부여
        Task.Run(() => Write(json, changed, version));
    }
    public void SaveNow() {
        (JsonObject json, bool[] changed) = Snapshot();
        Write(json, changed, Interlocked.Increment(ref _saveVersion));
    }
    private (JsonObject Json, bool[] Changed) Snapshot() {
        JsonObject json = ToJson(Data);
        lock (_pendingLock) {
            for (int g = 0; g < SharedGroups.Length; g++) {
                string groupJson = GroupJson(json, g);
                // Sets bits but never clears them here; only a completed Write clears them.
                if (groupJson != _baseline[g]) _unwritten[g] = true; // 직렬화 표현 비교라 필드 타입 무관
                _baseline[g] = groupJson;
            }
            // The clone fixes which groups this write treats as changed, even if later Save calls
            // set more bits.
            return (json, (bool[])_unwritten.Clone());
        }
    }
    private void Write(JsonObject mine, bool[] changed, long version) {
        lock (_writeLock) {
            // _writeLock serializes writes inside the process. If version 5 is written first, a
            // queued version 4 returns here without touching the file.
            if (version < _writtenVersion) return; // 더 새로운 Save가 이미 반영됨
            if (!LockFile()) return;
            try {
                JsonObject? disk = ReadDisk();
                if (disk is not null) {
                    for (int g = 0; g < SharedGroups.Length; g++)
                        if (!changed[g]) foreach (string name in SharedGroups[g]) {
                            // Only groups this process did not change take the disk's value, and
                            // only where the key exists. Fields outside every group always come
                            // from this process.
                            if (disk.ContainsKey(name)) mine[name] = disk[name]?.DeepClone(); // 내 변경은 보존
                        }
                }

                File.WriteAllText(_tempFile, mine.ToJsonString(JsonOpts));
                // Writing to a per-process temp file and then moving it over the target means
                // readers see either the old file or the whole new one.
                File.Move(_tempFile, _settingsFile, true);
                _writtenVersion = version;
                lock (_pendingLock) { // 그사이 새 Save가 비트를 다시 올렸으면 보존
                    // Clears the bits only if no newer Save has been snapshotted since this one;
                    // otherwise the newer write still needs them.
                    if (version == Interlocked.Read(ref _saveVersion)) Array.Clear(_unwritten);
                }
            } catch {
                // 저장 실패는 무시
            } finally { _fileMutex.ReleaseMutex(); }
        }
    }

    public void ToggleFavorite(string presetId) {
        // Remove returns false when the id is absent, so the same call adds to the front or takes
        // out.
        if (!Data.FavoritePresetIds.Remove(presetId)) Data.FavoritePresetIds.Insert(0, presetId);
        Save();
    }

    public void RecordRecent(string presetId) {
        Data.RecentPresetIds.Remove(presetId);
        Data.RecentPresetIds.Insert(0, presetId);
        // Keeps the 16 most recent ids, newest first: a 17th distinct id pushes the oldest off the
        // end.
        if (Data.RecentPresetIds.Count > 16) Data.RecentPresetIds.RemoveRange(16, Data.RecentPresetIds.Count - 16);
        Save();
    }

}
