/*
 * Enumerations for output path layout and log verbosity; CommandConfig.Parse sets PathOptions from
 * /Option and Verbosity from /Verbosity, defaulting to All.
 */
using System;

namespace AuthorItConverter
{
    public enum PathGenerationOptions
    {
        AuthorItStyle = 0b0001,
        FlatStyle = 0b0010,
        CondensedStyle = 0b0100
    }

    public enum PathOptions
    {
        AuthorIt,
        Flat,
        Condensed
    }

    /// <summary>
    /// Verbosity levels for the logging system.
    /// </summary>
    [Flags]
    public enum Verbosity
    {
        Minimal = 0b00,
        Progress = 0b01,
        Log = 0b10,
        /// <summary>
        /// All sets both flag bits, giving 0b11.
        /// </summary>
        All = Progress | Log
    }
}
