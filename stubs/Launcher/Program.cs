// Stand-in for the phone's launcher: starts the installed app as tapping its icon does, and plays the person in front of it (answers from standard input).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Launcher
{
    /// <summary>
    /// Usage: Launcher [--tablet]. Starts the app's launcher activity and runs it until standard
    /// input ends or SIGINT/SIGTERM arrives. Each line of standard input answers the open alert,
    /// action sheet or prompt (a button title, "ok"/"yes" or "cancel"/"no", or a prompt's text),
    /// or else taps that text on the top dialog or popup.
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
                if (!Act(line.Trim().Split(' ', 3)))
                {
                    Host.AnswerLine(line);
                }
            }
            Host.RequestStop();
        }

        /// <summary>
        /// What the person does on the page shown: "type AutomationId text" types into the field,
        /// "tap AutomationId" taps the element, "show" reads the page's texts, a list's rows too.
        /// </summary>
        static bool Act(string[] words)
        {
            var page = Host.CurrentPage;
            if (page == null || !(words[0] == "type" && words.Length == 3 || words[0] == "tap" && words.Length == 2 || words[0] == "show" && words.Length == 1))
            {
                return false;
            }
            Host.InvokeOnUi(() =>
            {
                var element = words.Length == 1 ? (Element)page : page.Descendants().OfType<View>().FirstOrDefault(view => view.AutomationId == words[1]);
                if (element == null)
                {
                    Console.WriteLine($"Launcher: nothing on screen is named \"{words[1]}\".");
                }
                else if (words[0] == "type")
                {
                    (element as Entry ?? element.Descendants().OfType<Entry>().First()).Text = words[2];
                }
                else if (element is Button button)
                {
                    ((IButtonController)button).SendClicked();
                }
                else if (words[0] == "tap")
                {
                    foreach (var recognizer in ((View)element).GestureRecognizers.OfType<TapGestureRecognizer>())
                    {
                        recognizer.SendTapped((View)element);
                    }
                }
                else
                {
                    foreach (var text in Texts(page))
                    {
                        Console.WriteLine("  " + text);
                    }
                }
            });
            return true;
        }

        static IEnumerable<string> Texts(Element root)
        {
            foreach (var element in ((IElementController)root).LogicalChildren.OfType<VisualElement>().Where(e => e.IsVisible && e.Opacity > 0))
            {
                if (element is Label label && !string.IsNullOrEmpty(label.Text))
                {
                    yield return label.Text;
                }
                else if (element is ListView list)
                {
                    foreach (var cell in ((ITemplatedItemsView<Cell>)list).TemplatedItems.OfType<ViewCell>())
                    {
                        yield return "- " + string.Join(" | ", Texts(cell.View));
                    }
                }
                foreach (var text in Texts(element))
                {
                    yield return text;
                }
            }
        }
    }
}
