using System.Diagnostics;
using Xunit;

// EvneRexAPI's streaming loop keeps a core busy while it runs: on a small machine, tests that stream or wait on timing
// get no time in parallel, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs the device stand-in (stubs/DeviceStandIn) as its own process for one test class and collects what it prints
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new();
        private readonly TaskCompletionSource _ready = new();

        public StandIn(params string[] arguments)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DeviceStandIn.dll"));
            foreach (string argument in arguments)
                info.ArgumentList.Add(argument);
            _process = Process.Start(info)!;
            _process.OutputDataReceived += (_, e) =>
            {
                // Null marks the end of the output stream, not an empty line.
                if (e.Data == null) return;
                lock (_lines) _lines.Add(e.Data);
                // This runs for every line, so only the first call has any effect.
                _ready.TrySetResult();
            };
            _process.BeginOutputReadLine();
            // Construction blocks for up to 20 seconds waiting for that first line.
            if (!_ready.Task.Wait(TimeSpan.FromSeconds(20)))
                throw new TimeoutException("The device stand-in did not start");
        }

        /// <summary>
        /// The lines the stand-in printed so far
        /// </summary>
        public string[] Lines
        {
            get { lock (_lines) return _lines.ToArray(); }
        }

        /// <summary>
        /// Waits up to five seconds for a printed line that starts with <paramref name="start"/>
        /// </summary>
        public bool Saw(string start)
            => SpinWait.SpinUntil(() => Lines.Any(line => line.StartsWith(start)), TimeSpan.FromSeconds(5));

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
