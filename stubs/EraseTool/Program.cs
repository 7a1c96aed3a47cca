// Stand-in for the erase tool that DriveEraseHelper launches (the file its EraseDriveApp names).
// It cannot reach the drives, which live in the library's process: it checks each
// "EraseType format id label" group, prints what it would have done and exits with the code
// that DriveEraseHelper maps (0 done, 3 format failed).
using System;
using System.Linq;

static class Program
{
    const int FormatFailed = 3;
    static readonly string[] FileSystems = { "NTFS", "exFAT", "FAT32" };

    static int Main(string[] args)
    {
        if (args.Length == 0 || args.Length % 4 != 0)
        {
            Console.Error.WriteLine("expected groups of: EraseType format id label");
            return FormatFailed;
        }
        for (int i = 0; i < args.Length; i += 4)
        {
            if (args[i] != "Quick" || !FileSystems.Contains(args[i + 1], StringComparer.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("cannot format {0} as {1} {2}", args[i + 2], args[i], args[i + 1]);
                return FormatFailed;
            }
        }
        for (int i = 0; i < args.Length; i += 4)
        {
            Console.WriteLine("would erase {0} and format it {1} labelled \"{2}\"", args[i + 2], args[i + 1], args[i + 3]);
        }
        return 0;
    }
}
