/*
 * Runs one program with fixed arguments and can pipe a file's bytes into its standard input. By
 * default it waits for the program to exit and throws on a non-zero exit code.
 */
namespace ProcessHelper
{
    using System;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// Starts a program, optionally feeding a file to its standard input.
    /// </summary>
    public class ProcessHelper
    {
        private readonly string fileName;
        private readonly string arguments;

        public ProcessHelper(string fileName, string arguments)
        {
            this.fileName = fileName;
            this.arguments = arguments;
        }

        public string StandardInputFilePath { get; set; }

        /// <summary>
        /// The defaults wait for exit, hide the console window and throw on a failing exit code.
        /// </summary>
        public void StartProcess()
        {
            StartProcess(true, true, true);
        }

        public void StartProcess(bool waitForExit, bool hideWindow, bool throwOnError)
        {
            // UseShellExecute has to be false for standard input redirection and for
            // CreateNoWindow to take effect.
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = hideWindow,
                RedirectStandardInput = StandardInputFilePath != null
            };

            using (Process process = Process.Start(startInfo))
            {
                if (StandardInputFilePath != null)
                {
                    using (FileStream input = File.OpenRead(StandardInputFilePath))
                    {
                        // Raw bytes go to the base stream, so the file reaches the program without
                        // text re-encoding.
                        input.CopyTo(process.StandardInput.BaseStream);
                    }

                    // Closing standard input signals end of input; a program that reads to the end
                    // would otherwise keep waiting.
                    process.StandardInput.Close();
                }

                if (!waitForExit)
                {
                    // When not waiting, the Process object is still disposed, which doesn't stop
                    // the program.
                    return;
                }

                process.WaitForExit();
                if (throwOnError && process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"{fileName} exited with code {process.ExitCode}");
                }
            }
        }
    }
}
