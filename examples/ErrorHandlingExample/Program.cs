// Example of Dorneno.ErrorHandling: one trace line, then a warning box (it waits for OK).
using System;
using System.IO;
using Dorneno.ErrorHandling;

public static class Program
{
    public static void Main()
    {
        var listener = new DornenoTextWriterTraceListener("ErrorHandlingExample", Path.GetTempPath(), LogLevels.INFO);
        listener.WriteLine("Showing a warning box", LogLevels.INFO);
        // The log is named Dorneno-ErrorHandlingExample-<yyyyMMdd>.log in the temp folder, so one
        // day's runs share it.
        Console.WriteLine("Trace log: " + listener.FileName);

        new MessageManager().ShowWarningMessage("The LDAP import found users beyond the licence.", true);
    }
}
