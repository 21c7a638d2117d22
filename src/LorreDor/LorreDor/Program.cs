/*
 * Entry point that prepares environment variables and the main thread's UI culture, runs the
 * console converter once, and returns exit code 0 on success or 1 otherwise.
 */
using System.Threading;
using BraraTia.SoundFoundation.Utilities;
using BraraTia.SoundFoundation.Core.Threading;


namespace BraraTia.SoundProjectConverter
{
    class Program
    {
        public static int Main(string[] args)
        {
            EnvironmentUtility.RemoveMultipleEnvironmentVariables();
            ThreadEx.InitializeCurrentUICulture(Thread.CurrentThread);

            var app = new ConsoleApplication();
            var result = app.Run(args);

            if (result == false)
            {
                return 1;
            }

            return 0;
        }
    }
}
