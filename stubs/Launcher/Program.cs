// Stand-in for the phone's launcher: starts the installed app as tapping its icon does, and plays the person in front of it (answers from standard input).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AWebView = Android.Webkit.WebView;
using Platform = Xamarin.Forms.Platform.Android.Platform;

namespace Launcher
{
    /// <summary>
    /// Usage: Launcher [--tablet]. Starts the app's launcher activity and runs it until standard
    /// input ends or SIGINT/SIGTERM arrives. Each line of standard input is what the person does
    /// (see Act); any other line answers the open alert, action sheet or prompt (a button title,
    /// "ok"/"yes" or "cancel"/"no", or a prompt's text), or else taps that text on the top dialog,
    /// the top popup or the tab bar.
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
                var words = line.Trim().Split(' ', 2);
                var rest = words.Length > 1 ? words[1].Trim() : string.Empty;
                if (!Act(words[0], rest))
                {
                    Host.AnswerLine(words[0] == "tap" ? rest : line);
                }
            }
            Host.RequestStop();
        }

        /// <summary>
        /// What the person does on the page shown. An element is named by its AutomationId or by
        /// what it reads (a label's or button's text, a field's placeholder); "X in Y" names X in
        /// the row of a list that reads Y. "type Field text", "tap Element", "back", "refresh"
        /// (pull to refresh), "network off", "network on", "leave" (to the home screen), "return",
        /// "show" (the page's texts, a list's rows, the web page loaded). On the web page, as its
        /// script would: "request METHOD url [body]", "call method(arguments as JSON)", "go url",
        /// "link url" (a link that opens a new window). False for a line that is none of these, or
        /// a tap while a dialog is in front.
        /// </summary>
        static bool Act(string verb, string rest)
        {
            var page = Host.CurrentPage;
            var dialogOpen = Host.PendingDialogs.Count > 0 || Android.App.Dialog.Showing.Count > 0;
            if (page == null || dialogOpen && (verb == "type" || verb == "tap" || verb == "refresh"))
            {
                return false;
            }
            switch (verb)
            {
                case "type" when rest.Contains(' '):
                    var field = rest.Split(' ', 2);
                    Host.InvokeOnUi(() =>
                    {
                        var element = Find(page, field[0]);
                        var entry = element as Entry ?? element?.Descendants().OfType<Entry>().FirstOrDefault();
                        if (entry != null)
                        {
                            entry.Text = field[1];
                        }
                        else
                        {
                            NotOnScreen(field[0]);
                        }
                    });
                    return true;
                case "tap" when rest.Length > 0:
                    // What is not on the page may be a tab of the tab bar: the host taps that.
                    return Host.InvokeOnUi(() =>
                    {
                        var element = Find(page, rest);
                        if (element != null)
                        {
                            Tap(element);
                        }
                        return element != null;
                    });
                case "back" when rest.Length == 0:
                    Host.PressBack();
                    return true;
                case "refresh" when rest.Length == 0:
                    if (!Host.InvokeOnUi(() => Refresh(page)))
                    {
                        NotOnScreen("a list to pull");
                    }
                    return true;
                case "network" when rest == "on" || rest == "off":
                    Host.InvokeOnUi(() => Connectivity.SetNetworkAccess(rest == "on" ? NetworkAccess.Internet : NetworkAccess.None));
                    return true;
                case "leave" when rest.Length == 0:
                    Host.Leave();
                    return true;
                case "return" when rest.Length == 0:
                    Host.Return();
                    return true;
                case "show" when rest.Length == 0:
                    foreach (var text in Host.InvokeOnUi(() => Texts(page).ToList()))
                    {
                        Console.WriteLine("  " + text);
                    }
                    return true;
                case "request" when rest.Contains(' '):
                case "call" when rest.Length > 0:
                case "go" when rest.Length > 0:
                case "link" when rest.Length > 0:
                    var web = Host.InvokeOnUi(() => Shown(page).OfType<WebView>().Select(view => (Platform.GetRenderer(view) as WebViewRenderer)?.Control).FirstOrDefault(control => control != null));
                    if (web == null)
                    {
                        NotOnScreen("a web page");
                        return true;
                    }
                    try
                    {
                        OnWebPage(web, verb, rest);
                    }
                    catch (Exception e) when (e is InvalidOperationException || e is JsonException || e is FormatException || e is ArgumentException)
                    {
                        Console.WriteLine("Page: " + e.Message);
                    }
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// What the page's script does: a request goes through the web view's client (its body
        /// first handed to the bridge, as the injected script does), a bridge method is called off
        /// the main thread, a page or a link loads on it. Writes what came back.
        /// </summary>
        static void OnWebPage(AWebView web, string verb, string rest)
        {
            string Resolve(string url) => Uri.IsWellFormedUriString(url, UriKind.Absolute) ? url : new Uri(new Uri(Host.InvokeOnUi(() => web.Url)), url).AbsoluteUri;
            var bridge = web.JavascriptInterfaces.Keys.FirstOrDefault();
            switch (verb)
            {
                case "request":
                    var words = rest.Split(' ', 3);
                    var (method, url) = (words[0].ToUpperInvariant(), new Uri(Resolve(words[1])));
                    Dictionary<string, string> headers = null;
                    if (words.Length > 2)
                    {
                        web.CallJavascriptInterface(bridge, "recordPayload", method, Uri.UnescapeDataString(url.AbsolutePath + (url.Query.Length > 1 ? url.Query : string.Empty)), words[2]);
                        headers = new Dictionary<string, string> { ["Content-Type"] = "application/json" };
                    }
                    var response = web.RequestFromPage(url.AbsoluteUri, method, headers);
                    Console.WriteLine(response == null ? "Page: the request failed" : $"Page: {response.StatusCode} {response.ReasonPhrase} {new StreamReader(response.Data ?? Stream.Null).ReadToEnd()}");
                    break;
                case "call":
                    var call = Regex.Match(rest, @"^(\w+)\((.*)\)$");
                    var result = web.CallJavascriptInterface(bridge, call.Groups[1].Value, JsonSerializer.Deserialize<string[]>("[" + call.Groups[2].Value + "]"));
                    Console.WriteLine($"Page: {call.Groups[1].Value} returned {result ?? "nothing"}");
                    break;
                case "go":
                    Host.InvokeOnUi(() => web.LoadUrl(Resolve(rest)));
                    break;
                case "link":
                    Host.InvokeOnUi(() => web.TapLink(Resolve(rest)));
                    break;
            }
        }

        static void NotOnScreen(string name)
        {
            Console.WriteLine($"Launcher: nothing on screen is named \"{name}\".");
        }

        /// <summary>
        /// The element with that name, or with the first part of it in the row that reads the rest
        /// ("Read in Notes on Rivers"); null when there is none.
        /// </summary>
        static VisualElement Find(Element root, string name)
        {
            var element = Shown(root).FirstOrDefault(e => e.AutomationId == name || string.Equals(Reads(e)?.Trim(), name, StringComparison.OrdinalIgnoreCase));
            for (var at = name.IndexOf(" in "); element == null && at > 0; at = name.IndexOf(" in ", at + 1))
            {
                var row = Shown(root).Where(IsRow).FirstOrDefault(r => Find(r, name.Substring(at + 4)) != null);
                element = row != null ? Find(row, name.Substring(0, at)) : null;
            }
            return element;
        }

        /// <summary>
        /// A tap goes to the first of the element and those around it that takes it: a button, a
        /// tap recognizer, or a row of a list (the native row click).
        /// </summary>
        static void Tap(Element element)
        {
            for (; element != null && !(element is Page); element = element.Parent)
            {
                var recognizers = (element as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                if (element is Button button)
                {
                    ((IButtonController)button).SendClicked();
                    return;
                }
                if (recognizers?.Count > 0)
                {
                    recognizers.ForEach(recognizer => recognizer.SendTapped((View)element));
                    return;
                }
                if (element is ViewCell cell && cell.Parent is ListView list)
                {
                    ((ListViewRenderer)Platform.GetRenderer(list)).Control.PerformItemClick(((ITemplatedItemsView<Cell>)list).TemplatedItems.IndexOf(cell));
                    return;
                }
            }
        }

        /// <summary>
        /// Pulls the page's list down, as far as it refreshes: a ListView, or a RefreshView.
        /// </summary>
        static bool Refresh(Page page)
        {
            switch (Shown(page).FirstOrDefault(e => e is ListView list && list.IsPullToRefreshEnabled || e is RefreshView))
            {
                case ListView list:
                    ((IListViewController)list).SendRefreshing();
                    return true;
                case RefreshView refreshView:
                    refreshView.IsRefreshing = true;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The elements a person sees, in order, the rows of a list among them.
        /// </summary>
        static IEnumerable<VisualElement> Shown(Element root)
        {
            return Children(root).SelectMany(child => Shown(child).Prepend(child));
        }

        static IEnumerable<VisualElement> Children(Element element)
        {
            var children = element is ListView list ? ((ITemplatedItemsView<Cell>)list).TemplatedItems.OfType<ViewCell>().Select(cell => (Element)cell.View) : ((IElementController)element).LogicalChildren;
            return children.OfType<VisualElement>().Where(e => e.IsVisible && e.Opacity > 0);
        }

        /// <summary>
        /// A row of a list or of a collection (not its empty view).
        /// </summary>
        static bool IsRow(Element element)
        {
            return element.Parent is ViewCell || element.Parent is ItemsView items && element != items.EmptyView;
        }

        /// <summary>
        /// The page's texts, in order; a row on one line.
        /// </summary>
        static IEnumerable<string> Texts(Element root)
        {
            foreach (var element in Children(root))
            {
                if (IsRow(element))
                {
                    yield return "- " + string.Join(" | ", Texts(element));
                    continue;
                }
                var text = Regex.Replace(Shows(element) ?? string.Empty, @"\s+", " ").Trim();
                if (text.Length > 0)
                {
                    yield return text;
                }
                foreach (var inner in Texts(element))
                {
                    yield return inner;
                }
            }
        }

        /// <summary>
        /// What the element reads: a label's or button's text, a field's placeholder.
        /// </summary>
        static string Reads(VisualElement element)
        {
            return element is Entry entry ? entry.Placeholder : Host.TextOf(element);
        }

        /// <summary>
        /// What a person sees of the element: a label's text, [a button], a field's placeholder
        /// and text, [an image] or [a progress] by its AutomationId, and a web view's page: its
        /// URL, status and text.
        /// </summary>
        static string Shows(VisualElement element)
        {
            switch (element)
            {
                case Label label:
                    return Reads(label);
                case Button button:
                    return $"[{button.Text}]";
                case Entry entry:
                    return $"{entry.Placeholder}: {(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}";
                case Image image when !string.IsNullOrEmpty(image.AutomationId):
                    return $"[{image.AutomationId}]";
                case ProgressBar progress when progress.Progress > 0 && progress.Progress < 1:
                    return $"[{progress.AutomationId} {progress.Progress:P0}]";
                case WebView webView when Platform.GetRenderer(webView) is WebViewRenderer renderer && renderer.Control.LoadedResponse != null:
                    var text = Regex.Replace(renderer.Control.LoadedPageText ?? string.Empty, @"<(script|style)\b.*?</\1>|<[^>]*>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    return $"Web page {renderer.Control.Url} ({renderer.Control.LoadedResponse.StatusCode}): {WebUtility.HtmlDecode(text)}";
                default:
                    return null;
            }
        }
    }
}
