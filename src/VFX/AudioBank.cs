using System;
using System.Collections.Generic;
using System.IO;
using JujutsuValheim.Configuration;
using JujutsuValheim.Core;
using JujutsuValheim.Npc;
using UnityEngine;

namespace JujutsuValheim.VFX;

/// <summary>효과음 로드 + 재생. 파일 구조: 플러그인 DLL 옆 sounds/*.wav(16비트 PCM).
/// AudioSource + AudioClip.Create로 순수 Unity로 처리.</summary>
public static class AudioBank
{
    private static string _dir;
    private static readonly Dictionary<string, AudioClip> _clips = new();
    /// <summary>
    /// Resolved next to the plugin assembly and cached on first use.
    /// </summary>
    public static string Dir => _dir ??= Path.Combine(Path.GetDirectoryName(typeof(AudioBank).Assembly.Location), "sounds");

    // ── 대용량 wav(>1MB) 비동기 로딩: 스레드에서 무거운 디코딩+리미터, 메인 Tick에서 AudioClip.Create만 ──
    private sealed class Pcm { public string Name; public float[] F; public int Ch, Rate; }
    /// <summary>
    /// Filled by the preload thread and drained by Tick. Both collections are only touched under
    /// their own lock.
    /// </summary>
    private static readonly Queue<Pcm> _ready = new();
    private static readonly HashSet<string> _pending = new();

    public const float SfxScale = .35f;     // 전투 효과음 일괄 감쇠
    public const float LineScale = .3f;     // 보스 대사 보이스(boss/ 클립) 감쇠

    /// <summary>소리 볼륨 = 사용자 설정(JJKConfig) × Valheim SFX 마스터 볼륨 × SfxScale.</summary>
    private static float Volume()
    {
        float game = 1f;
        try { game = AudioMan.GetSFXVolume(); } catch { }       // 비게임 컨텍스트에서는 건너뜀
        return JJKConfig.SoundVolume.Value * game * SfxScale;
    }

    /// <summary>메인 스레드에서 매 프레임 호출: 스레드가 디코딩을 끝낸 클립을 프레임당 최대 1개 AudioClip으로 만든다.</summary>
    public static void Tick()
    {
        Pcm p = null;
        // Only the dequeue is locked. Create runs outside the lock, and at most one clip is made
        // per frame.
        lock (_ready) { if (_ready.Count > 0) p = _ready.Dequeue(); }
        if (p == null) return;
        lock (_pending) _pending.Remove(p.Name);
        // Get does not consult _pending. If it already loaded this name, the decoded copy is
        // dropped.
        if (_clips.ContainsKey(p.Name)) return;           // 이미 동기 로드된 경우 중복 방지
        try { _clips[p.Name] = Create(p); }
        catch (Exception e) { Log.Warn($"Sound '{p.Name}' create failed: {e.Message}"); }
    }

    public static AudioClip Get(string name)
    {
        if (_clips.TryGetValue(name, out var c)) return c;
        AudioClip clip = null;
        try
        {
            var path = Path.Combine(Dir, name + ".wav");
            if (File.Exists(path)) clip = LoadWav(path, name);
            else Log.Warn($"Sound file missing: {path}");
        }
        catch (Exception e)
        {
            Log.Warn($"Sound '{name}' load failed: {e.Message}");
        }
        // Null is cached on failure too, so a missing file warns once and later calls return null.
        _clips[name] = clip;   // 실패도 캐시 — 재시도 없음
        return clip;
    }

    /// <summary>1MB를 넘는 파일을 백그라운드 스레드에서 미리 디코딩해 첫 재생 시의 멈춤을 줄인다.</summary>
    public static void PreloadBig()
    {
        var big = new List<string>();
        // Only files over 1,000,000 bytes. Subfolders such as boss/ are included.
        try { foreach (var f in Directory.GetFiles(Dir, "*.wav", SearchOption.AllDirectories)) if (new FileInfo(f).Length > 1_000_000) big.Add(f); }
        catch (Exception e) { Log.Warn($"Sound preload scan failed: {e.Message}"); return; }
        var names = new List<string>();
        foreach (var f in big)
        {
            // Name is the path relative to Dir with forward slashes and the 4-character extension
            // removed, e.g. "boss\a.wav" becomes "boss/a".
            var nm = f.Substring(Dir.Length + 1).Replace('\\', '/'); nm = nm.Substring(0, nm.Length - 4);
            names.Add(nm);
            lock (_pending) _pending.Add(nm);
        }
        // Only Decode runs off the main thread, because Create uses the Unity API. A failed file
        // is removed from _pending.
        new System.Threading.Thread(() =>
        {
            for (int i = 0; i < big.Count; i++)
            {
                try
                {
                    var p = Decode(big[i], names[i]);
                    lock (_ready) _ready.Enqueue(p);
                }
                catch (Exception e) { lock (_pending) _pending.Remove(names[i]); Log.Warn($"Sound '{names[i]}' preload failed: {e.Message}"); }
            }
        }) { IsBackground = true }.Start();
        Log.Info($"Sound preload: {big.Count} large file(s) decoding in background");
    }

    private static AudioClip LoadWav(string path, string name) => Create(Decode(path, name));

    /// <summary>PCM 데이터로 AudioClip 생성 — 메인스레드에서만(Unity API).</summary>
    private static AudioClip Create(Pcm p)
    {
        // Length is per channel, e.g. 88200 interleaved stereo floats make 44100 frames, which is
        // 1 s at 44100 Hz.
        var clip = AudioClip.Create(p.Name, p.F.Length / p.Ch, p.Ch, p.Rate, false);
        // SetData는 리플렉션으로 호출
        typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) })
            .Invoke(clip, new object[] { p.F, 0 });
        Log.Info($"Sound loaded: {p.Name} ({clip.length:0.0}s)");
        return clip;
    }

    /// <summary>스레드에서도 호출 가능. 전체 PCM 디코딩 + 게인 적용(대사는 리미터).</summary>
    private static Pcm Decode(string path, string name)
    {
        byte[] b = File.ReadAllBytes(path);
        // Offsets 22, 24 and 34 of the canonical WAV header. This assumes the fmt chunk comes
        // right after the RIFF header.
        int ch = BitConverter.ToInt16(b, 22), rate = BitConverter.ToInt32(b, 24);
        if (BitConverter.ToInt16(b, 34) != 16) throw new Exception("only 16-bit PCM supported");
        // Chunk scan starts after "RIFF", the size field and "WAVE".
        int i = 12, dataAt = -1, dataLen = 0;
        while (i + 8 <= b.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(b, i, 4);
            int len = BitConverter.ToInt32(b, i + 4);
            // Length is clamped to the bytes present, so a truncated file yields what it has.
            if (id == "data") { dataAt = i + 8; dataLen = Math.Min(len, b.Length - dataAt); break; }
            i += 8 + len;
        }
        if (dataAt < 0) throw new Exception("no data chunk");
        // Two bytes per sample, with channels interleaved.
        int n = dataLen / 2;
        var f = new float[n];
        // Boss-flagged clips get no gain in this loop. Their gain is applied only inside Limit.
        bool boss = name == "domain_voice" || name == "domain_end_voice" || name.StartsWith("boss/");
        // Order matters: "domain_open" must match before the "domain_" prefix. Boss clips use
        // BossConfig rather than JJKConfig.
        float gain = name.StartsWith("boss/") ? BossConfig.VoiceGain.Value : boss ? JJKConfig.DomainVoiceGain.Value
            : name == "domain_open" || name == "black_flash" || name == "heal" ? 1f : name.StartsWith("domain_") ? JJKConfig.DomainGain.Value
            : (name == "combat_theme" || name.StartsWith("music/")) ? 1f : JJKConfig.VoiceGain.Value;
        for (int k = 0; k < n; k++)
        {
            // Maps 16-bit samples into [-1, 1).
            float s = BitConverter.ToInt16(b, dataAt + k * 2) / 32768f;
            // With gain 2, s=.8 becomes tanh(1.6) ≈ .92 instead of 1.6.
            f[k] = boss ? s : gain > 1f ? (float)Math.Tanh(s * gain) : s * gain;   // 증폭은 소프트 리미팅(tanh), 감쇠는 선형
        }
        // 대사 전용: 룩어헤드 리미터(피크 직전에 감쇠해 왜곡 방지)
        if (boss) Limit(f, gain, rate * ch);
        return new Pcm { Name = name, F = f, Ch = ch, Rate = rate };
    }

    /// <summary>룩어헤드 리미터: 샘플별 감쇠를 피크 앞쪽(5ms 어택)과 뒤쪽(120ms 릴리스)으로 번지게 한 뒤
    /// f[i]*gain*감쇠를 ±0.95로 제한.</summary>
    private static void Limit(float[] f, float gain, int samplesPerSec)
    {
        int n = f.Length;
        var att = new float[n];
        // samplesPerSec counts interleaved values: 48000 Hz stereo gives 96000, so a1 = 1/480.
        float a1 = 1f / (0.005f * samplesPerSec);   // 샘플당 변화폭(5ms)
        float r1 = 1f / (0.120f * samplesPerSec);   // 피크 직후 원복은 120ms에 걸쳐
        for (int i = 0; i < n; i++)
        {
            float peak = Math.Abs(f[i]) * gain;        // 입력 절대 크기의 증폭 결과
            // This factor brings the peak to exactly .95, e.g. |f|=.6 at gain 2 gives peak 1.2 and
            // att ≈ .79.
            att[i] = peak > 0.95f ? 0.95f / peak : 1f;
        }
        for (int i = n - 2; i >= 0; i--) att[i] = Math.Min(att[i], att[i + 1] + a1);   // 다가오는 피크 직전부터 감쇠 시작
        for (int i = 1; i < n; i++) att[i] = Math.Min(att[i], att[i - 1] + r1);        // 피크를 지난 뒤 서서히 원복
        for (int i = 0; i < n; i++) f[i] = Mathf.Clamp(f[i] * gain * att[i], -0.95f, 0.95f);   // 응급 클램프
    }

    /// <summary>주어진 GameObject에 3D 오디오 소스를 붙여 재생.</summary>
    public static AudioSource Attach(GameObject go, string clipName, bool loop = false, float vol = 1f)
    {
        // Returns null when sound is off or the clip could not load. Callers must check.
        if (!JJKConfig.SoundEnabled.Value) return null;
        var clip = Get(clipName);
        if (!clip) return null;
        var src = go.AddComponent<AudioSource>();
        // Fully 3D with linear falloff, silent beyond 70 units.
        src.clip = clip; src.loop = loop; src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.minDistance = 6f; src.maxDistance = 70f;
        // Clamped because vol may push the product above 1.
        src.volume = Mathf.Clamp01(Volume() * vol);
        src.playOnAwake = false;
        src.Play();
        return src;
    }

    /// <summary>전역(플레이어 귀) 2D 재생 — 보스 대사(boss/)는 LineScale로 감쇠.</summary>
    public static void PlayGlobal(string clipName, float vol = 1f)
    {
        var go = new GameObject("JJK_GlobalSfx_" + clipName);
        var src = Attach(go, clipName, false, vol);
        if (src)
        {
            src.spatialBlend = 0f;
            // Boss lines bypass Volume(), so the game SFX volume and SfxScale do not apply. With
            // SoundVolume 1 and vol 1 this gives .36.
            src.volume = clipName.StartsWith("boss/")
                ? Mathf.Clamp01(JJKConfig.SoundVolume.Value * 1.2f * vol * LineScale)
                : Mathf.Clamp01(Volume() * 1.2f * vol);
        }
        // The object is removed shortly after the clip ends, or after 0.1 s when nothing played.
        UnityEngine.Object.Destroy(go, src && src.clip ? src.clip.length + .2f : .1f);
    }

    /// <summary>월드 좌표에서의 3D 재생.</summary>
    public static void PlayAt(string clipName, Vector3 pos, float vol = 1f)
    {
        var go = new GameObject("JJK_Sfx_" + clipName) { transform = { position = pos } };
        var src = Attach(go, clipName, false, vol);
        UnityEngine.Object.Destroy(go, src && src.clip ? src.clip.length + .2f : .1f);
    }
}

/// <summary>붙은 뒤 At초가 지나면 이 위치에서 한 번 재생.</summary>
public class SoundAtEnd : MonoBehaviour
{
    public string Clip;
    public float At;
    private float _t0;
    private bool _done;
    private void Start() { _t0 = Time.time; }
    private void Update()
    {
        // Plays once, At seconds after Start.
        if (_done || Time.time - _t0 < At) return;
        _done = true;
        AudioBank.PlayAt(Clip, transform.position);
    }
}
