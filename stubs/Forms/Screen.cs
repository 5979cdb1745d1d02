// Stand-in for the phone's screen on this machine, in place of Xamarin.Forms' Android renderers:
// the app's current page is printed as text from its visual tree, every element a finger could
// touch gets a number, and the WebView loads its pages over HTTP.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace StandIn
{
    public static class Screen
    {
        private static readonly object subscriber = new object();
        private static readonly List<object> alerts = new List<object>();
        private static readonly List<Action<string>> targets = new List<Action<string>>();
        private static readonly Dictionary<WebView, (string Url, string Html)> pages = new Dictionary<WebView, (string, string)>();
        private static HttpClient http;
        private static Application app;

        internal static void Show(Application application)
        {
            app = application;
            Clear();
            MessagingCenter.Unsubscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName);
            MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (page, alert) => Open(alert, alert.Title));
            MessagingCenter.Subscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName, (page, prompt) => Open(prompt, prompt.Title));
            application.DescendantAdded += (sender, e) => Attach(e.Element);
            Attach(application);
        }

        internal static void Clear()
        {
            lock (alerts)
            {
                alerts.Clear();
            }
            pages.Clear();
        }

        private static void Open(object dialog, string title)
        {
            lock (alerts)
            {
                alerts.Add(dialog);
            }
            Phone.Report("[alert] " + title);
        }

        /// <summary>
        /// Pages get the platform, so their alerts reach the screen; each WebView gets a renderer.
        /// </summary>
        private static void Attach(Element element)
        {
            if (element is Page page)
            {
                page.IsPlatformEnabled = true;
            }
            if (element is NavigationPage navigation && element.Parent is Application)
            {
                // The page shown appears, and the one it replaces disappears.
                var shown = navigation.CurrentPage;
                shown?.SendAppearing();
                navigation.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == NavigationPage.CurrentPageProperty.PropertyName && navigation.CurrentPage != shown)
                    {
                        shown?.SendDisappearing();
                        (shown = navigation.CurrentPage)?.SendAppearing();
                    }
                };
            }
            if (element is WebView web && !pages.ContainsKey(web))
            {
                pages[web] = (null, null);
                web.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == WebView.SourceProperty.PropertyName)
                    {
                        // Only a UrlWebViewSource starts a load here; an HtmlWebViewSource gives a
                        // null address and the shown page stays as it was, whereas the
                        // Xamarin.Forms Android renderer displays that HTML.
                        Load(web, (web.Source as UrlWebViewSource)?.Url);
                    }
                };
            }
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
            {
                Attach(child);
            }
        }

        public static Page CurrentPage
        {
            get
            {
                var page = Phone.CurrentActivity == null ? null : app?.MainPage;
                while (page is NavigationPage navigation)
                {
                    page = navigation.CurrentPage;
                }
                return page;
            }
        }

        #region Web view

        /// <summary>
        /// As a WebView renderer: Navigating (which may cancel), the page fetched over HTTP through
        /// the phone's network, then Navigated with its final address.
        /// </summary>
        private static void Load(WebView web, string url)
        {
            if (url == null)
            {
                return;
            }
            var source = new UrlWebViewSource { Url = url };
            var navigating = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, source, url);
            ((IWebViewController)web).SendNavigating(navigating);
            if (navigating.Cancel)
            {
                return;
            }
            Task.Run(async () =>
            {
                var page = (Url: url, Html: "(This page can't be reached)");
                var result = WebNavigationResult.Failure;
                try
                {
                    http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                    using var response = await http.GetAsync(url);
                    if (response.IsSuccessStatusCode)
                    {
                        page = (response.RequestMessage.RequestUri.AbsoluteUri, await response.Content.ReadAsStringAsync());
                        result = WebNavigationResult.Success;
                    }
                }
                catch (Exception)
                {
                    // No network or no server: the load fails.
                }
                Phone.Post(() =>
                {
                    pages[web] = page;
                    ((IWebViewController)web).SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, page.Url, result));
                });
            });
        }

        private static void RenderWeb(WebView web, List<string> tokens)
        {
            var (url, html) = pages.TryGetValue(web, out var page) ? page : (null, null);
            tokens.Add("web: " + (url ?? "(blank)"));
            if (html == null)
            {
                return;
            }
            // Head, script and style elements are cut out before the text is built, so no page
            // script ever runs, unlike the Xamarin.Forms Android renderer, which enables
            // JavaScript in its WebView.
            html = Regex.Replace(html, "<(head|script|style)[^>]*>.*?</\\1>", string.Empty, RegexOptions.Singleline | RegexOptions.IgnoreCase);
            var text = new StringBuilder();
            void Flush()
            {
                var line = Regex.Replace(WebUtility.HtmlDecode(text.ToString()), "\\s+", " ").Trim();
                if (line.Length > 0)
                {
                    tokens.Add("  " + line);
                }
                text.Clear();
            }
            foreach (Match m in Regex.Matches(html, "<a\\s[^>]*href=\"([^\"]*)\"[^>]*>(.*?)</a>|<(/?)(\\w+)[^>]*>|[^<]+", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                if (m.Groups[1].Success)
                {
                    Flush();
                    var href = new Uri(new Uri(url), WebUtility.HtmlDecode(m.Groups[1].Value)).AbsoluteUri;
                    tokens.Add("  " + Target(_ => Load(web, href)) + "<" + Regex.Replace(m.Groups[2].Value, "<[^>]+>", string.Empty).Trim() + ">");
                }
                else if (m.Groups[4].Success)
                {
                    if (Regex.IsMatch(m.Groups[4].Value, "^(br|p|div|li|tr|h\\d|ul|ol|table|pre)$", RegexOptions.IgnoreCase))
                    {
                        Flush();
                    }
                }
                else
                {
                    text.Append(m.Value);
                }
            }
            Flush();
        }

        #endregion

        #region Rendering and touch

        /// <summary>
        /// The current page as text, one element a line, touchable ones numbered, then the open
        /// dialogs.
        /// </summary>
        public static string Render()
        {
            string text = null;
            Phone.Invoke(() => text = RenderOnMain());
            return text;
        }

        private static string RenderOnMain()
        {
            targets.Clear();
            var screen = new StringBuilder();
            var page = CurrentPage;
            if (page == null)
            {
                return "(home screen)\n";
            }
            screen.AppendLine($"=== {page.GetType().Name} ===");
            var tokens = new List<string>();
            Walk(page, tokens);
            tokens.ForEach(t => screen.AppendLine(t));
            lock (alerts)
            {
                foreach (var dialog in alerts)
                {
                    if (dialog is AlertArguments alert)
                    {
                        screen.AppendLine($"[alert] {alert.Title}: {alert.Message}  <{string.Join("> <", new[] { alert.Accept, alert.Cancel }.Where(b => b != null))}>");
                    }
                    else if (dialog is PromptArguments prompt)
                    {
                        screen.AppendLine($"[prompt] {prompt.Title}: {prompt.Message} [{prompt.InitialValue}]  <{prompt.Accept}> <{prompt.Cancel}>");
                    }
                }
            }
            lock (Phone.Dialogs)
            {
                foreach (var dialog in Phone.Dialogs)
                {
                    screen.AppendLine($"[system] {dialog.Message}  <{string.Join("> <", dialog.Buttons)}>");
                }
            }
            return screen.ToString();
        }

        private static string Target(Action<string> touch)
        {
            targets.Add(touch);
            return $"[{targets.Count}] ";
        }

        private static void Walk(Element element, List<string> tokens)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                return;
            }
            switch (element)
            {
                case Label label:
                    if (!string.IsNullOrEmpty(label.Text))
                    {
                        tokens.Add(label.Text);
                    }
                    return;
                case Button button:
                    tokens.Add(Target(_ => button.SendClicked()) + "<" + button.Text + ">");
                    return;
                case ImageButton imageButton:
                    tokens.Add(Target(_ => imageButton.SendClicked()) + "(" + (imageButton.Source as FileImageSource)?.File + ")");
                    return;
                case Switch toggle:
                    tokens.Add(Target(_ => toggle.IsToggled = !toggle.IsToggled) + (toggle.IsToggled ? "[on]" : "[off]"));
                    return;
                case Picker picker:
                    tokens.Add(Target(item => picker.SelectedIndex = picker.Items.IndexOf(item ?? (string)picker.SelectedItem))
                        + $"{{{picker.SelectedItem}}} of {string.Join(" | ", picker.Items)}");
                    return;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning)
                    {
                        tokens.Add("(busy)");
                    }
                    return;
                case WebView web:
                    RenderWeb(web, tokens);
                    return;
                case ListView list:
                    var rows = list.TemplatedItems;
                    for (int i = 0; i < rows.Count; i++)
                    {
                        var (index, cell, row) = (i, rows[i], new List<string>());
                        var number = Target(_ => list.NotifyRowTapped(index, cell));
                        if (cell is ViewCell viewCell)
                        {
                            Walk(viewCell.View, row);
                        }
                        tokens.Add(number + string.Join("  ", row));
                    }
                    return;
            }
            if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer tap)
            {
                tokens.Add(Target(_ => tap.SendTapped(view)) + "(tap)");
            }
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
            {
                Walk(child, tokens);
            }
        }

        /// <summary>
        /// A finger on element N of the last rendering; for a picker, the item to choose.
        /// </summary>
        public static bool Tap(int number, string item = null)
        {
            if (number < 1 || number > targets.Count)
            {
                return false;
            }
            Phone.Invoke(() => targets[number - 1](item));
            return true;
        }

        /// <summary>
        /// Presses the dialog button with this text; a prompt takes it as the text typed, then OK.
        /// </summary>
        public static bool Answer(string text)
        {
            var system = Phone.Dialogs.ToList().FirstOrDefault(d => d.Buttons.Contains(text));
            if (system != null)
            {
                system.Answer(text);
                return true;
            }
            object dialog;
            lock (alerts)
            {
                dialog = alerts.FirstOrDefault(d => d is PromptArguments || d is AlertArguments a && (a.Accept == text || a.Cancel == text));
                alerts.Remove(dialog);
            }
            switch (dialog)
            {
                case AlertArguments alert:
                    Phone.Post(() => alert.SetResult(text == alert.Accept));
                    return true;
                case PromptArguments prompt:
                    Phone.Post(() => prompt.SetResult(text == prompt.Cancel ? null : text));
                    return true;
                default:
                    return false;
            }
        }

        public static IEnumerable<string> OpenAlerts
        {
            get
            {
                lock (alerts)
                {
                    return alerts.Select(d => d is AlertArguments a ? a.Message : ((PromptArguments)d).Message).ToList();
                }
            }
        }

        #endregion
    }
}
