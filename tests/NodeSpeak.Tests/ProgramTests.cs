/*
 * Runs the built NodeSpeak.exe under mono as a child process and checks its exit code, its
 * standard output and the files it leaves behind. Each test instance gets its own temp work
 * folder, which the constructor creates and Dispose deletes with everything in it. That folder is
 * both the child's working directory and its HOME, so relative output paths and per-user files
 * such as .asoundrc land there. The last test instead loads the exe into the test process and
 * calls its loader by reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace NodeSpeak.Tests
{
    public class ProgramTests : IDisposable
    {
        // The program's own build folder: tests/NodeSpeak.Tests/bin/<Configuration>/net48 maps to
        // src/bin/<Configuration>/net48.
        static readonly string ExeFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../../src/bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48"));

        /// <summary>
        /// xUnit builds a new instance for each test, so the GUID gives every test its own folder.
        /// </summary>
        readonly string work = Path.Combine(Path.GetTempPath(), "nodespeak-" + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(work);
        }

        public void Dispose()
        {
            Directory.Delete(work, true);
        }

        Process Run(params string[] args)
        {
            // The arguments are joined with single spaces and are not quoted again, so each
            // element must carry its own quotes. The theory passes a whole command line as one
            // string.
            var startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(ExeFolder, "NodeSpeak.exe") + "\" " + string.Join(" ", args));
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.WorkingDirectory = work;
            startInfo.EnvironmentVariables["HOME"] = work;
            var process = Process.Start(startInfo);
            // Standard error is drained in the background so that a child writing much to it
            // cannot stall on a full pipe while the test waits. Standard output is read by the
            // tests themselves after exit.
            process.StandardError.ReadToEndAsync();
            process.WaitForExit();
            return process;
        }

        [Theory]
        [InlineData("-i hi")]
        [InlineData("--help")]
        [InlineData("-i hi -v \"English (America)\" -w")]
        public void PrintsUsageWhenArgumentsDoNotBind(string args)
        {
            var process = Run(args);

            // Each case ends in the usage text rather than in speech, and it still exits with 0.
            // The empty work folder shows that no wave file was started.
            Assert.Contains(" (required)   -v \"voice name\"", process.StandardOutput.ReadToEnd());
            Assert.Equal(0, process.ExitCode);
            Assert.Empty(Directory.GetFiles(work));
            // The parser loaded from the exe's embedded resource, since none lies beside it.
            Assert.False(File.Exists(Path.Combine(ExeFolder, "CommandLine.dll")));
        }

        [Fact]
        public void RendersWaveFileInRequestedFormat()
        {
            var process = Run("-i \"Hello there\"", "-v \"English (America)\"", "-w", "-o out.wav");

            Assert.Equal(0, process.ExitCode);
            var wave = File.ReadAllBytes(Path.Combine(work, "out.wav"));
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wave, 0, 4));
            Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(wave, 8, 4));
            // These are the fmt fields of a canonical WAVE header. Offset 22 holds the channels
            // (2) and 24 the sample rate (128000). Offset 28 holds the byte rate, 128000 × 2
            // channels × 2 bytes = 512000. Offset 32 holds the block align, 2 × 16 / 8 = 4, and 34
            // the bits (16). Finding "data" at 36 means the fmt chunk is exactly 16 bytes long.
            Assert.Equal(2, BitConverter.ToInt16(wave, 22));
            Assert.Equal(128000, BitConverter.ToInt32(wave, 24));
            Assert.Equal(512000, BitConverter.ToInt32(wave, 28));
            Assert.Equal(4, BitConverter.ToInt16(wave, 32));
            Assert.Equal(16, BitConverter.ToInt16(wave, 34));
            Assert.Equal("data", System.Text.Encoding.ASCII.GetString(wave, 36, 4));
            Assert.True(BitConverter.ToInt32(wave, 40) > 0);
        }

        [Fact]
        public void SpeaksOnDefaultAudioDevice()
        {
            // No sound card here: ALSA's default device writes what it plays to a file.
            var played = Path.Combine(work, "played.raw");
            // ALSA reads this file from HOME, which Run points at the work folder. The null slave
            // keeps anything from reaching hardware.
            File.WriteAllText(Path.Combine(work, ".asoundrc"),
                "pcm.!default { type file; slave.pcm \"null\"; file \"" + played + "\"; format \"raw\" }\n");

            var process = Run("-i \"Hello there\"", "-v \"English (America)\"");

            Assert.Equal(0, process.ExitCode);
            Assert.True(new FileInfo(played).Length > 0);
        }

        [Fact]
        public void StopsBeforeSpeakingWhenNoVoiceHasTheName()
        {
            var process = Run("-i \"Hello there\"", "-v no-such-voice", "-w", "-o out.wav");

            // The stub's SetOutputToWaveFile creates the file at once, so a missing out.wav means
            // the voice lookup failed before output was set.
            Assert.NotEqual(0, process.ExitCode);
            Assert.False(File.Exists(Path.Combine(work, "out.wav")));
        }

        [Fact]
        public void ResolveAssemblyReturnsNullForNameNoResourceHolds()
        {
            // The type is looked up by name in the exe. ResolveAssembly is invoked as a static
            // method with a single name string.
            var loader = Assembly.LoadFrom(Path.Combine(ExeFolder, "NodeSpeak.exe")).GetType("Costura.AssemblyLoader");

            Assert.Null(loader.GetMethod("ResolveAssembly").Invoke(null, new object[] { "NodeSpeak.resources, Culture=de" }));
        }
    }
}
