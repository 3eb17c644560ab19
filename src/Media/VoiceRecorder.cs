using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Storage;

namespace RenteZo.Media;

/// <summary>Records the microphone to an .m4a file in the temp folder; StopAsync gives the file and its length.</summary>
public sealed class VoiceRecorder
{
    private MediaCapture? _capture;
    private string _file = "";
    private readonly Stopwatch _clock = new();

    public bool Recording => _capture != null;

    public async Task StartAsync()
    {
        if (_capture != null) return;
        var capture = new MediaCapture();
        // Throws when the microphone is missing or access is denied; the caller shows that.
        await capture.InitializeAsync(new MediaCaptureInitializationSettings { StreamingCaptureMode = StreamingCaptureMode.Audio });
        var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetTempPath());
        var file = await folder.CreateFileAsync($"rentezo_voice_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.m4a", CreationCollisionOption.GenerateUniqueName);
        try { await capture.StartRecordToStorageFileAsync(MediaEncodingProfile.CreateM4a(AudioEncodingQuality.Auto), file); }
        catch { capture.Dispose(); throw; }
        _capture = capture;
        _file = file.Path;
        _clock.Restart();
    }

    /// <summary>Ends the recording: the file's path and its length in whole seconds (at least 1).</summary>
    public async Task<(string file, int seconds)> StopAsync()
    {
        var capture = _capture;
        if (capture == null) return ("", 0);
        _capture = null;
        _clock.Stop();
        try { await capture.StopRecordAsync(); }
        finally { capture.Dispose(); }
        return (_file, Math.Max(1, (int)Math.Round(_clock.Elapsed.TotalSeconds)));
    }

    /// <summary>Stops a recording in progress and deletes its file.</summary>
    public async Task CancelAsync()
    {
        if (_capture == null) return;
        try { await StopAsync(); } catch { }
        try { File.Delete(_file); } catch { }
    }
}
