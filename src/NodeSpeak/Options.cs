/*
 * Declares the command-line options that the CommandLine parser fills in: required input text and
 * voice name, plus an optional switch and path for rendering to a WAV file instead of speakers.
 */
using CommandLine;
using CommandLine.Text;

namespace NodeSpeak
{
    class Options
    {
        [Option('i', "input", Required = true, HelpText = "Input text to speak.")]
        public string InputText { get; set; }

        [Option('v', "voice", Required = true, HelpText = "Name of the voice.")]
        public string Voice { get; set; }

        /// <summary>
        /// The parser accepts -w without -o; Program.Main rejects that pairing and prints usage
        /// instead.
        /// </summary>
        [Option('w', "towav", Required = false, HelpText = "Render to wav file. (requires output argument)")]
        public bool ToWav { get; set; }

        [Option('o', "output", Required = false, HelpText = "Output file name (optional)")]    
        public string Output { get; set; }

        /// <summary>
        /// Marked as the parser's help option, this builds the help text by hand rather than from
        /// the attributes; Program also prints it whenever parsing fails or the -w/-o pairing is
        /// incomplete.
        /// </summary>
        [HelpOption(HelpText = "Display this help screen.")]
        public string GetUsage()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("NodeSpeak 0.07 by Sam Example (http://samexample.example)");
            sb.AppendLine("-");
            sb.AppendLine("Options:");
            sb.AppendLine(" (required)   -i \"input text\"   | The text you wish to be spoken.");
            sb.AppendLine(" (required)   -v \"voice name\"   | The name of the voice. ");
            sb.AppendLine(" (optional)   -w                  | Render to file. (requires -o argument)");
            sb.AppendLine(" (optional)   -o \"Output file\"  | Name of your output file. ");

            return sb.ToString();
        }
    }
}
