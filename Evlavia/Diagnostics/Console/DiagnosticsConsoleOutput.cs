/*
 * Sends diagnostic reports to the console by implementing all three notifier interfaces on one
 * class. Register builds a single instance and passes that same object to each registration call.
 */
using System;
using System.Collections.Generic;

namespace Evlavia.Diagnostics.Console
{
    public class DiagnosticsConsoleOutput : ErrorNotifier, WarningNotifier, InformationNotifier
    {
        public void NotifyError(Exception e, String message, List<string> context)
        {
            System.Console.Error.WriteLine(BriansDiagnostics.FullExceptionText(e, message, context));
        }

        public void NotifyWarning(Exception e, String message, List<string> context)
        {
            // This uses the same formatted text as errors, but writes it to standard output rather
            // than the error stream.
            System.Console.WriteLine(BriansDiagnostics.FullExceptionText(e, message, context));
        }

        public void NotifyInformation(String message)
        {
            System.Console.WriteLine(message);
        }

        public static void Register()
        {
            var output = new DiagnosticsConsoleOutput();
            BriansDiagnostics.RegisterErrorNotifier(output);
            BriansDiagnostics.RegisterWarningNotifier(output);
            BriansDiagnostics.RegisterInformationNotifier(output);
        }
    }
}
