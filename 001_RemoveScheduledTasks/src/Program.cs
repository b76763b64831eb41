/*
 * Deletes each Windows scheduled task named on the command line, in argument order, by running
 * schtasks.exe once per name and printing whether its exit code was zero.
 */
using System;
using System.Diagnostics;

namespace RemoveScheduledTasks
{
    public class Program
    {
        public static void Main(string[] args)
        {
            foreach (string taskName in args)
            {
                RemoveTask(taskName);
            }
        }

        private static void RemoveTask(string taskName)
        {
            Console.WriteLine(string.Format("Attempting to remove task {0}.", taskName));
            // Null becomes empty, quotes are removed so the name cannot end the quoted /TN value,
            // and trailing backslashes are trimmed so none sits right before the closing quote,
            // e.g. Tasks\My"Job\ becomes Tasks\MyJob.
            string safeTaskName = (taskName ?? string.Empty).Replace("\"", string.Empty).TrimEnd('\\');
            string processArg = string.Format("/delete /TN:\"{0}\" /F", safeTaskName);
            using (Process process = Process.Start("schtasks.exe", processArg))
            {
                // Waiting is needed before ExitCode can be read, and it makes each deletion finish
                // before the next starts.
                process.WaitForExit();
                Console.WriteLine(process.ExitCode == 0 ? "Success!" : "Failed!");
            }
        }
    }
}
