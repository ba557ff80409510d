using System.Threading.Tasks;
using Xunit.Runner.InProc.SystemConsole;

namespace ClosedEFT.Tests
{
    /// <summary>
    /// The test program's entry point. After the tests the runner starts a timer on a pool thread
    /// while Mono shuts down, and Mono aborts when that is the process's first timer; one timer
    /// run first keeps the exit code the tests' own.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Task.Delay(1).Wait();
            return ConsoleRunner.Run(args).GetAwaiter().GetResult();
        }
    }
}
