// Stands in for System.Speech, which Mono does not have: only the members that NodeSpeak calls.
// espeak-ng speaks, sox converts to the requested wave format, and aplay plays on the default device.
using System;
using System.Diagnostics;
using System.IO;
using System.Speech.AudioFormat;

namespace System.Speech.AudioFormat
{
    public enum AudioBitsPerSample
    {
        Eight = 8,
        Sixteen = 16
    }

    public enum AudioChannel
    {
        Mono = 1,
        Stereo = 2
    }

    public class SpeechAudioFormatInfo
    {
        public SpeechAudioFormatInfo(int samplesPerSecond, AudioBitsPerSample bitsPerSample, AudioChannel channel)
        {
            SamplesPerSecond = samplesPerSecond;
            BitsPerSample = (int)bitsPerSample;
            ChannelCount = (int)channel;
        }

        public int SamplesPerSecond { get; private set; }
        public int BitsPerSample { get; private set; }
        public int ChannelCount { get; private set; }
    }
}

namespace System.Speech.Synthesis
{
    public sealed class SpeechSynthesizer
    {
        string voiceFile;
        Stream waveStream;
        SpeechAudioFormatInfo waveFormat;

        /// <summary>
        /// The installed voices are those that espeak-ng lists, by their VoiceName column with each
        /// underscore read as a space; the name must match one exactly.
        /// </summary>
        public void SelectVoice(string name)
        {
            var lines = Run("espeak-ng", "--voices", "").Split('\n');
            for (int i = 1; i < lines.Length; i++)
            {
                var columns = lines[i].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (columns.Length > 4 && columns[3].Replace('_', ' ') == name)
                {
                    voiceFile = columns[4];
                    return;
                }
            }
            throw new ArgumentException("No installed voice is named '" + name + "'.", "name");
        }

        public void SetOutputToWaveFile(string path, SpeechAudioFormatInfo formatInfo)
        {
            waveStream = File.Create(path);
            waveFormat = formatInfo;
        }

        public void SetOutputToDefaultAudioDevice()
        {
            waveStream = null;
        }

        public void Speak(string textToSpeak)
        {
            var spoken = Path.GetTempFileName();
            var converted = Path.GetTempFileName();
            try
            {
                Run("espeak-ng", "-v " + voiceFile + " --stdin -w \"" + spoken + "\"", textToSpeak);
                if (waveStream == null)
                {
                    Run("aplay", "-q \"" + spoken + "\"", "");
                    return;
                }
                Run("sox", string.Format("-t wav \"{0}\" -r {1} -b {2} -c {3} -t wav \"{4}\"", spoken,
                    waveFormat.SamplesPerSecond, waveFormat.BitsPerSample, waveFormat.ChannelCount, converted), "");
                // The whole converted file, header included, is appended on each Speak. Two calls
                // to Speak therefore leave two RIFF files back to back in this stub, unlike
                // System.Speech, which writes one wave file across calls.
                using (var wave = File.OpenRead(converted))
                    wave.CopyTo(waveStream);
                waveStream.Flush();
            }
            finally
            {
                File.Delete(spoken);
                File.Delete(converted);
            }
        }

        static string Run(string fileName, string arguments, string input)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            using (var process = Process.Start(startInfo))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(fileName + " exited with code " + process.ExitCode + ".");
                return output;
            }
        }
    }
}
