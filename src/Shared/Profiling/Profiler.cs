/*
 * Times a block of code. Task starts a stopwatch and returns a handle whose Dispose writes the
 * name and the elapsed milliseconds through Trace. Wrap the timed block in a using statement.
 */
using System;
using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Profiling
{
    public static class Profiler
    {
        public static IDisposable Task(string name)
        {
            return new ProfilerTask(name);
        }

        private class ProfilerTask : IDisposable
        {
            private readonly string _name;
            private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

            public ProfilerTask(string name)
            {
                _name = name;
            }

            public void Dispose()
            {
                Trace.WriteLine(string.Format("{0}: {1} ms", _name, _stopwatch.ElapsedMilliseconds));
            }
        }
    }
}
