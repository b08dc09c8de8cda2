/*
 * Plays the till's feedback sounds. Scan, error, warning, delete and quantity sounds are short
 * sine tones built in memory as 16-bit mono WAV data and played through SoundPlayer. Success
 * replays one MP3 that the static constructor loads once into a MediaPlayer. Every public method
 * checks IsSoundEnabled first, and no playback failure ever reaches the caller.
 */
using System;
using System.IO;
using System.Media;
using System.Text;
using System.Windows.Media;

namespace pos_app.Shared.Services;

/// <summary>
/// مدير الأصوات في التطبيق
/// </summary>
public static class SoundManager
{
    /// <summary>أصوات مطلوبةٌ بالفعل — تُسجِّلها الحالةُ الذاتية دون فتح نافذة</summary>
    internal static Action<string>? SelfTestProbe;

    /// <summary>
    /// Global mute switch. When false, every Play method returns before it builds or plays
    /// anything.
    /// </summary>
    public static bool IsSoundEnabled { get; set; } = true;

    private static MediaPlayer? _successPlayer;
    /// <summary>
    /// Holds the most recent async tone player so its loaded sound data stays alive while it plays.
    /// </summary>
    private static SoundPlayer? _asyncPlayer;
    /// <summary>
    /// Set only when the MP3 exists and opens without throwing. While it is false, PlaySuccess
    /// plays nothing and has no fallback tone.
    /// </summary>
    private static bool _soundFileLoaded = false;

    static SoundManager()
    {
        _soundFileLoaded = false;
        try
        {
            // The MP3 is looked up under Assets/Sounds beside the executable. A missing file is
            // not an error; success simply stays silent.
            var soundPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Sounds", "cash-register.mp3");
            if (System.IO.File.Exists(soundPath))
            {
                _successPlayer = new MediaPlayer();
                _successPlayer.Open(new Uri(soundPath, UriKind.Absolute));
                _successPlayer.Volume = 1.0;
                _successPlayer.Position = TimeSpan.Zero; // ضمان العزف من البداية
                _soundFileLoaded = true;
            }
        }
        catch
        {
            _soundFileLoaded = false;
        }
    }

    /// <summary>
    /// توليد نغمة بيب بتردد محدد
    /// </summary>
    private static MemoryStream GenerateBeepWav(int frequency, int durationMs, double volume = 0.3)
    {
        int sampleRate = 44100;
        // Sample count comes from the duration. For example, 100 ms at 44100 Hz gives 4410
        // samples, which is 8820 data bytes at two bytes per sample.
        int numSamples = (int)(sampleRate * durationMs / 1000.0);

        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            // WAV Header
            writer.Write(new char[] { 'R', 'I', 'F', 'F' });
            // The RIFF size is the 36 header bytes after this field plus the data bytes. For 4410
            // samples that is 36 + 8820 = 8856.
            writer.Write(36 + numSamples * 2);
            writer.Write(new char[] { 'W', 'A', 'V', 'E' });
            writer.Write(new char[] { 'f', 'm', 't', ' ' });
            // The fmt chunk has a 16-byte body and describes the samples below: format 1 (PCM),
            // one channel, the sample rate, the byte rate (rate × 2 for mono 16-bit), a block
            // align of 2 and 16 bits per sample. Changing the sample loop means keeping these
            // fields in step.
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(sampleRate);
            writer.Write(sampleRate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write(new char[] { 'd', 'a', 't', 'a' });
            writer.Write(numSamples * 2);

            // Phase step per sample in radians, so sample i is sin(step × i). At 860 Hz one cycle
            // spans about 51 samples (44100 / 860).
            double frequencyWave = 2 * Math.PI * frequency / sampleRate;
            for (int i = 0; i < numSamples; i++)
            {
                // Volume scales the full 16-bit range, so 0.4 peaks near ±13107 and the cast to
                // short cannot overflow.
                double value = Math.Sin(frequencyWave * i) * volume * 32767;

                // Fade in/out لتجنب الضوضاء
                double fadeTime = sampleRate * 0.01; // 10ms fade
                // Linear 10 ms ramps of 441 samples at both ends keep the tone from clicking when
                // it starts and stops.
                if (i < fadeTime)
                {
                    value *= i / fadeTime;
                }
                else if (i > numSamples - fadeTime)
                {
                    value *= (numSamples - i) / fadeTime;
                }

                writer.Write((short)value);
            }
        }

        // Rewinds so the reader starts at the RIFF header. The writer was opened with leaveOpen,
        // so the stream is still usable after the writer is disposed.
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// تشغيل صوت
    /// </summary>
    private static void PlaySound(MemoryStream wavStream)
    {
        if (!IsSoundEnabled) return;

        try
        {
            using var player = new SoundPlayer(wavStream);
            player.PlaySync();
        }
        catch
        {
            // تجاهل أخطاء الصوت
        }
    }

    /// <summary>
    /// تشغيل صوت بشكل غير متزامن
    /// </summary>
    private static void PlaySoundAsync(MemoryStream wavStream)
    {
        if (!IsSoundEnabled) return;

        try
        {
            var player = new SoundPlayer(wavStream);
            _asyncPlayer = player;
            // Play returns without waiting for the sound to finish. Any error is swallowed so it
            // never reaches the calling method.
            player.Play();
        }
        catch
        {
            // تجاهل أخطاء الصوت
        }
    }

    /// <summary>
    /// صوت المسح (قصير وحاد)
    /// </summary>
    public static void PlayScanBeep()
    {
        if (!IsSoundEnabled) return;

        try
        {
            using var stream = GenerateBeepWav(860, 100, 0.4);
            PlaySoundAsync(stream);
        }
        catch
        {
            // Reached only if building or starting the tone throws, in which case the system
            // asterisk sound plays instead.
            SystemSounds.Asterisk.Play();
        }
    }

    /// <summary>
    /// صوت النجاح (ملف نقود)
    /// </summary>
    public static void PlaySuccess()
    {
        // Reported before the mute check, so the probe records the request even when sound is off.
        SelfTestProbe?.Invoke("success");
        if (!IsSoundEnabled) return;

        try
        {
            if (_soundFileLoaded && _successPlayer != null)
            {
                // Rewinds first, because a MediaPlayer that has finished stays at its end position
                // and would not play again.
                _successPlayer.Position = TimeSpan.Zero;
                _successPlayer.Play();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// صوت الخطأ (نغمة منخفضة)
    /// </summary>
    public static void PlayError()
    {
        SelfTestProbe?.Invoke("error");
        if (!IsSoundEnabled) return;

        try
        {
            using var stream = GenerateBeepWav(300, 200, 0.4);
            PlaySoundAsync(stream);
        }
        catch
        {
            SystemSounds.Hand.Play();
        }
    }

    /// <summary>
    /// صوت تحذير
    /// </summary>
    public static void PlayWarning()
    {
        SelfTestProbe?.Invoke("warning");
        if (!IsSoundEnabled) return;

        try
        {
            using var stream = GenerateBeepWav(600, 150, 0.35);
            PlaySoundAsync(stream);
        }
        catch
        {
            SystemSounds.Asterisk.Play();
        }
    }

    /// <summary>
    /// صوت الحذف
    /// </summary>
    public static void PlayDelete()
    {
        if (!IsSoundEnabled) return;

        try
        {
            using var stream = GenerateBeepWav(400, 80, 0.35);
            PlaySoundAsync(stream);
        }
        catch
        {
            SystemSounds.Beep.Play();
        }
    }

    /// <summary>
    /// صوت الزيادة (نقر سريع)
    /// </summary>
    public static void PlayIncrease()
    {
        if (!IsSoundEnabled) return;

        try
        {
            // Increase and decrease are both 50 ms clicks, told apart only by pitch: 700 Hz up and
            // 500 Hz down. Neither has a fallback sound.
            using var stream = GenerateBeepWav(700, 50, 0.3);
            PlaySoundAsync(stream);
        }
        catch
        {
        }
    }

    /// <summary>
    /// صوت النقص
    /// </summary>
    public static void PlayDecrease()
    {
        if (!IsSoundEnabled) return;

        try
        {
            using var stream = GenerateBeepWav(500, 50, 0.3);
            PlaySoundAsync(stream);
        }
        catch
        {
        }
    }
}
