/*
 * Finds a command-line option written as a dash followed by the name, matched case-insensitively,
 * and returns the argument after it as the value.
 */
using System;

namespace ValsaNia.Features.ApplicationFeatures.Services
{
    internal class ProgramArgumentsService : IProgramArgumentsService
    {
        public string? GetArgument(string argumentName)
        {
            var args = Environment.GetCommandLineArgs();

            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals("-" + argumentName, StringComparison.OrdinalIgnoreCase))
                {
                    // An option that is the last argument yields null, the same as an option that
                    // is not present.
                    return i + 1 < args.Length ? args[i + 1] : null;
                }
            }
            return null;
        }
    }

}
