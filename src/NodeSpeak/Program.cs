/*
 * Parses the arguments into Options, then speaks the input text with the named voice, either to
 * the default audio device or to a WAV file; if the arguments are invalid, it prints usage
 * instead.
 */
using System;
using System.Speech.Synthesis;
using System.Speech.AudioFormat;
using CommandLine;

namespace NodeSpeak
{
    class Program
    {
        static void Main(string[] args)
        {
            var opts = new Options();
            var p = new Parser();
            // For example, "-i hi -v X -w" without -o fails this test and shows usage.
            if (p.ParseArguments(args, opts) && (!opts.ToWav || opts.Output != null))
            {
                var speaker = new SpeechSynthesizer();
                speaker.SelectVoice(opts.Voice);

                if (opts.ToWav)
                {
                    // The file is written at 128000 samples per second, 16 bits per sample, in
                    // stereo.
                    speaker.SetOutputToWaveFile(opts.Output, new SpeechAudioFormatInfo(128000, AudioBitsPerSample.Sixteen, AudioChannel.Stereo));                 
                    speaker.Speak(opts.InputText);
                }
                else
                {                  
                    speaker.SetOutputToDefaultAudioDevice();                    
                    speaker.Speak(opts.InputText);               
                }
            }
            else
            {
                Console.WriteLine(opts.GetUsage());
            }

        }
    }
}
