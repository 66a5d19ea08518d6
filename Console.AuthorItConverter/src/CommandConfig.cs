using System.Text.RegularExpressions;

namespace AuthorItConverter
{
    /// <summary>
    /// Parses the joined command line with independent regex matches, so options may appear in any
    /// order and unknown text is ignored.
    /// </summary>
    public class CommandConfig
    {
        /// <summary>
        /// Only absolute drive-letter, UNC or "/"-rooted paths match; a relative input path leaves
        /// InputFile empty and Parse falls back to showing usage. A "/"-rooted folder name may hold
        /// spaces but not end in one, so a following switch is not taken into the path.
        /// </summary>
        protected static Regex InputRegex { get; } = new Regex(@"(?<InputPathSequence>(?<InputOption>[/-][Ii]nput)[\s]+(?<InputFile>(?:(?:[a-zA-Z]\:|\\\\[\w\.\- ]+\\[\w\- .$]+)\\(?:[\w\- ]+\\)*|/(?:[\w.\-]+(?: +[\w.\-]+)*/)*)\w([\w.\- ])+))");

        protected static Regex OutputRegex { get; } = new Regex(@"(?<OutputPathSequence>(?<OutputOption>[/-][Oo]utput)[\s]+(?<OutputFolder>(?:(?:[a-zA-Z]\:|\\\\[\w\.\- ]+\\[\w\- .$]+)\\(?:[\w\- ]+\\)*|/(?:[\w.\-]+(?: +[\w.\-]+)*/)*)\w([\w.\- ])+))");

        /// <summary>
        /// A single character after "Option" is allowed between the switch and its flag, so
        /// "/Option Flat" matches but two spaces do not.
        /// </summary>
        protected static Regex OptionRegex { get; } = new Regex(@"(?<OptionSequence>(?<OptionOption>(?<!\S)[/-][Oo]ption[\s+](?<PathFlag>([Aa]uthor[Ii][Tt]|[Ff]lat|[Cc]ondensed))))");

        /// <summary>
        /// The "?" alternative sits outside the switch prefix, so any question mark anywhere in the
        /// joined arguments, even inside a path, requests usage. A switch starts the text or follows
        /// a space, so "-help" or "/Clean" inside a path is no switch.
        /// </summary>
        protected static Regex HelpRegex { get; } = new Regex(@"(?<Help>(?<Usage>(?<!\S)[/-]([Hh]elp)|(\?)))");

        /// <summary>
        /// Book names stop at the first character outside this set, or at a space before a "/" or
        /// "-" switch, so a following "/Verbosity" or "-Verbosity" ends the name while spaces inside
        /// it are kept.
        /// </summary>
        protected static Regex BookRegex { get; } = new Regex(@"(?<BookSequence>(?<BookOption>(?<!\S)[/-][Bb]ook)[\s]+(?<Book>(?:[\w\-;\&\.]| (?![/-]\w))+))");

        protected static Regex CleanRegex { get; } = new Regex(@"(?<Clean> {0,1}(?<!\S)[/-][Cc]lean)");

        protected static Regex ValidateRegex { get; } = new Regex(@"((?<Validate> {0,1}(?<!\S)[/-][Vv]alidate)|(?<Hint> {0,1}(?<!\S)[/-][Hh]int))");

        /// <summary>
        /// Unlike the other patterns this one builds a new Regex on every read.
        /// </summary>
        protected static Regex VerbosityRegex
        {
            get
            {
                return new Regex(@"(?<VerbositySequence>(?<VerbosityOption>(?<!\S)[/-][Vv]erbosity)[\s]+(?<VerbosityFlag>([Mm]inimal|[Pp]rogress|[Ll]og|[Aa]ll)))");
            }
        }

        public const string Usage = @"Console.AuthorItConverter.exe /Input <input file> [/Output <output folder>] [/Clean] [/Option <AuthorIt|Flat|Condensed>] [/Book <ID|Description>] [/Verbosity <Minimal|Progress|Log|All>] [/Help]";

        public string InputFile { get; set; }

        public string OutputFolder { get; set; }

        public string Book { get; set; }

        public bool Clean { get; set; }

        public PathOptions PathOptions { get; set; }

        public Verbosity Verbosity { get; set; }

        public bool Validate { get; set; }

        public bool Hint { get; set; }

        public bool ShowUsage { get; set; }

        /// <summary>
        /// Returns a config with ShowUsage set, and only Verbosity filled in, when help is
        /// requested or no input file matches; otherwise ShowUsage is false.
        /// </summary>
        public static CommandConfig Parse(string[] args)
        {
            // Arguments are rejoined with single spaces so that paths split across several
            // arguments match as one value.
            string src = string.Join(" ", args);
            CommandConfig command = new CommandConfig { ShowUsage = true, Verbosity = Verbosity.All };
            Match help = HelpRegex.Match(src);
            Match input = InputRegex.Match(src);
            Match output = OutputRegex.Match(src);
            Match pathOption = OptionRegex.Match(src);
            Match book = BookRegex.Match(src);
            Match verbosity = VerbosityRegex.Match(src);
            Match clean = CleanRegex.Match(src);
            Match validate = ValidateRegex.Match(src);
            GroupCollection helpGroup = help.Groups;
            GroupCollection inputGroup = input.Groups;
            GroupCollection outputGroup = output.Groups;
            GroupCollection pathFlagGroup = pathOption.Groups;
            GroupCollection bookGroup = book.Groups;
            GroupCollection cleanGroup = clean.Groups;
            GroupCollection verbosityGroup = verbosity.Groups;
            GroupCollection validateGroup = (validate.Groups["Validate"].Success ? validate : validate.NextMatch()).Groups;
            // Validate and Hint share one pattern, so a flag that the first match lacks is read
            // from the next one.
            GroupCollection hintGroup = (validate.Groups["Hint"].Success ? validate : validate.NextMatch()).Groups;
            if (!string.IsNullOrEmpty(helpGroup?["Usage"]?.Value) || string.IsNullOrEmpty(inputGroup?["InputFile"]?.Value))
            {
                return command;
            }
            command.ShowUsage = false;
            command.InputFile = inputGroup?["InputFile"]?.Value?.Trim();
            // Without /Output, the folder defaults to a sibling of the input named after it, e.g.
            // "C:\docs\help.xml" gives "C:\docs\help".
            command.OutputFolder = !string.IsNullOrEmpty(outputGroup?["OutputFolder"]?.Value)
                ? outputGroup["OutputFolder"].Value.Trim()
                : System.IO.Path.Combine(System.IO.Path.GetDirectoryName(command.InputFile),
                    $"{System.IO.Path.GetFileNameWithoutExtension(command.InputFile)}");
            command.Clean = cleanGroup["Clean"].Success;
            command.Validate = validateGroup["Validate"].Success;
            command.Hint = hintGroup["Hint"].Success;
            if (bookGroup["Book"].Success)
            {
                command.Book = bookGroup["Book"].Value?.Trim();
            }
            if (verbosityGroup["VerbosityFlag"].Success)
            {
                // The pattern limits the flag to the four names, and parsing ignores case, so
                // "progress" maps to Verbosity.Progress.
                command.Verbosity = (Verbosity)System.Enum.Parse(typeof(Verbosity), verbosityGroup["VerbosityFlag"].Value?.Trim(), true);
            }

            // An absent or unrecognised option leaves the value null or unmatched and falls
            // through to AuthorIt.
            switch (pathFlagGroup["PathFlag"]?.Value?.Trim()?.ToLower())
            {
                case "flat":
                    command.PathOptions = PathOptions.Flat;
                    break;
                case "condensed":
                    command.PathOptions = PathOptions.Condensed;
                    break;
                default:
                    command.PathOptions = PathOptions.AuthorIt;
                    break;
            }
            return command;
        }
    }
}
