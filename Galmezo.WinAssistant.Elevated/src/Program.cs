/*
 * Checks the platform and arguments, then exits with 1 off Windows, 0 on a self-test request, or 2
 * otherwise.
 */
using System;
using System.Linq;
internal class Program
{
    private static int Main(string[] args)
    {
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("AssistantElevated is Windows-only.");
            return 1;
        }
        // The flag may appear at any position and matches regardless of case, so "--SELF-TEST"
        // also counts.
        if (args.Contains("--self-test", StringComparer.OrdinalIgnoreCase))
        {
            Console.WriteLine("AssistantElevated contract stub ok");
            Console.WriteLine("Pipe: galmezo.winassistant.elevated.v1");
            return 0;
        }
        Console.Error.WriteLine("AssistantElevated is a contract stub in MVP. No elevated operations are implemented.");
        return 2;
    }
}
