using System;
using System.IO;
using UnityEngine;

namespace TellaRel.Tests
{
    /// <summary>Runs the engine stand-in's frames for a test and records what the device's screen prints.</summary>
    public sealed class Engine : IDisposable
    {
        private readonly StringWriter screen = new StringWriter();
        private readonly TextWriter previous = Application.ScreenOutput;

        public Engine()
        {
            Application.ScreenOutput = screen;
        }

        public string Screen => screen.ToString();

        public void Run(Func<bool> until, double seconds = 10)
        {
            if (!EngineLoop.RunUntil(until, seconds)) throw new TimeoutException("condition not reached");
        }

        public void Frames(double seconds) => EngineLoop.RunUntil(() => false, seconds);

        public void Dispose() => Application.ScreenOutput = previous;
    }
}
