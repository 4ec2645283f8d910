/*
 * Holds one process-wide logger, built once in the static constructor, which routes
 * Microsoft.Extensions.Logging calls through Serilog to the debug output. LogError forwards to
 * LogMessage. LogMessage writes each message either to the console or to that logger, and also
 * keeps every Error or Critical entry in a shared in-memory list. SaveErrorLogToFile writes that
 * list out on demand.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using System.Runtime.CompilerServices;

namespace TalleZa
{
    public static class LoggerService
    {
        private static readonly ILoggerFactory LoggerFactory;
        private static readonly Microsoft.Extensions.Logging.ILogger Logger;
        /// <summary>
        /// Shared by every caller and guarded by locking the list itself; entries are only added,
        /// never removed, so each save holds every error recorded since start.
        /// </summary>
        private static List<string> errorMessages;

        static LoggerService()
        {
            errorMessages = new List<string>();
            // Set before AddSerilog so that the parameterless Serilog provider writes through this
            // global logger.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();


            var services = new ServiceCollection();
            services.AddLogging(builder =>
            {
                builder.ClearProviders();
                builder.AddSerilog();
            });
            var serviceProvider = services.BuildServiceProvider();
            LoggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();
            Logger = LoggerFactory.CreateLogger("GlobalLogger");
        }

        /// <summary>
        /// Logs an error message (especially task exceptions)
        /// </summary>
        /// <param name="message">Message to log</param>
        /// <param name="fp">File path</param>
        /// <param name="consoleOutput">Should the message be printed in a console as well? Will defualt to false</param>
        /// <param name="mn">Member Name. Filled in automatically by the compiler</param>
        /// <param name="lineNumber">The line number where the error occurred. Filled in automatically by the compiler</param>
        public static void LogError(string message, [CallerFilePath] string fp = "", bool consoleOutput = false, [CallerMemberName] string mn = "", [CallerLineNumber] int lineNumber = 0)
        {
            // The caller's line number is forwarded explicitly so the message reports where
            // LogError was called, not this line; re-applying GetFileNameWithoutExtension to a
            // bare name like "Foo" leaves it unchanged.
            string classname = Path.GetFileNameWithoutExtension(fp);
            LogMessage(LogLevel.Error, message, consoleOutput, classname, lineNumber);
        }



        public static void LogMessage(LogLevel logLevel, string message, bool consoleOutput = false, [CallerFilePath] string fp="", [CallerLineNumber] int lineNumber=0 )
        {
            string classname = Path.GetFileNameWithoutExtension(fp);
            string logMessage = message + " - line " + lineNumber + " in class "  + classname;

            // With consoleOutput true the message skips Serilog entirely, but errors are still
            // added to the list below.
            if (consoleOutput)
            {
                Console.WriteLine(logLevel + "  --  " + logMessage);
            }

            else
            {
                Logger.Log(logLevel, logMessage);
            }
            if (logLevel == LogLevel.Critical || logLevel == LogLevel.Error)
            {
                string date = DateTime.Now.ToString();
                string msg = date + " - [ " + logLevel.ToString() + " ] at line" + lineNumber + " in class" + classname  + " :  "+ message + " \n";
                lock (errorMessages) errorMessages.Add(msg);
            }
        }

        public static void SaveErrorLogToFile()
        {
            // Resolved against the current working directory, and the file is replaced on each
            // save.
            string path = Path.Combine(Directory.GetCurrentDirectory(), "errorLog.txt");
            string txtString;
            lock (errorMessages) txtString = string.Join(Environment.NewLine,errorMessages);
            File.WriteAllText(path, txtString);

        }
    



    }
}
