using System;
using System.IO;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using AuthorItConverter.Properties;

namespace AuthorItConverter
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            CommandConfig command = CommandConfig.Parse(args);
            // Parse never returns null, so usage is shown only when ShowUsage is set.
            if (command == null || command.ShowUsage)
            {
                Console.WriteLine($"{CommandConfig.Usage}");
                return;
            }

            // Validation replaces conversion entirely; the form is never opened in this mode.
            if (command.Validate)
            {
                //check for output folder and source
                //extract the target topic names
                Validation.Validate(command.InputFile, command.OutputFolder);
                return; //since we're validating we want to end it here
            }

            Console.WriteLine($"Output folder specified is '{command.OutputFolder}'");

            // Without /Clean, an existing output folder prompts the user; any reply other than yes
            // stops the run.
            if (!command.Clean) //assumes you didn't pass in the clean command.
            {
                if (!string.IsNullOrEmpty(command.OutputFolder))
                {
                    if (System.IO.Directory.Exists(command.OutputFolder))
                    {
                        // Only a whole reply of "y" or "yes", in any case, counts as yes; no reply
                        // at all, as from a closed input, counts as no.
                        Regex yesFinder = new Regex(@"^\s*(?<Yes>[Yy]([Ee][Ss]){0,1})\s*$");
                        Console.WriteLine("Output folder exists, do you want to clean it ([Y]es/[N]o)?");
                        string response = Console.ReadLine();
                        Match yesMatch = yesFinder.Match(response ?? string.Empty);
                        if (yesMatch.Groups["Yes"].Success)
                        {
                            command.Clean = true;
                        }
                        else
                        {
                            return; //we're done.
                        }
                    }
                }
            }

            if (command.Clean)
            {
                Console.WriteLine($"Cleaning output folder '{command.OutputFolder}'");
            }

            if (!string.IsNullOrEmpty(command.Book))
            {
                Console.WriteLine($"Filtering on book {command.Book}");
            }

            // The form receives the whole config and performs the conversion, cleaning and book
            // filtering.
            Application.Run(new AuthorItConverterForm(command));
        }
    }
}
