// Stand-in for the phone's launcher: starts the installed app as tapping its icon does, and plays the person in front of it (answers from standard input).
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xamarin.Forms.Platform.Android;

namespace Launcher
{
    /// <summary>
    /// Usage: Launcher [--tablet]. Starts the app's launcher activity and runs it until standard
    /// input ends or SIGINT/SIGTERM arrives. Each line of standard input answers the open alert,
    /// action sheet or prompt: a button title, "ok"/"yes" or "cancel"/"no", or a prompt's text.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var tablet = args.Contains("--tablet");
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, OnStopSignal))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnStopSignal))
            {
                new Thread(ReadAnswers) { IsBackground = true, Name = "stdin" }.Start();
                return Host.Run(tablet);
            }
        }

        static void OnStopSignal(PosixSignalContext context)
        {
            context.Cancel = true;
            Host.RequestStop();
        }

        static void ReadAnswers()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                Host.AnswerLine(line);
            }
            Host.RequestStop();
        }
    }
}
