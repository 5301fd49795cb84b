/*
 * Drives a chat web page inside a WebView2 control by injecting JavaScript and reading back its
 * JSON-encoded results. Every script runs through the UI helpers, which move work onto the
 * control's thread when the caller is on another thread. InitializeAsync must finish first,
 * because script execution throws until CoreWebView2 exists. AskAsync chains the steps: it fills
 * the textarea, sends a synthetic Enter key, then polls the last visible message until its text
 * stops changing or the timeout passes.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Threading.Tasks;
using System.Text.Json;

namespace deepSkull
{
    internal class DeepSeekChatController
    {
        private readonly WebView2 _webView;

        public string ChatUrl { get; set; } = "https://chat.deepseek.com";

        #region INVOKE /UI COMPLIANCE 

        // helper 
        private async Task<T> UI<T>(Func<Task<T>> action)
        {
            // On the control's thread the action runs directly; otherwise it is posted with
            // BeginInvoke and its outcome relayed through the completion source, so the caller
            // awaits the whole async action rather than just the posting.
            if (!_webView.InvokeRequired)
                return await action();

            var tcs = new TaskCompletionSource<T>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            // The async lambda runs as a fire-and-forget delegate, so exceptions are caught here
            // and routed into the completion source; otherwise the awaiting caller would never see
            // them.
            _webView.BeginInvoke(new Action(async () =>
            {
                try
                {
                    T result = await action();
                    tcs.SetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }));

            return await tcs.Task;
        }


        // helper
        private async Task UI(Func<Task> action)
        {
            if (_webView.InvokeRequired)
            {
                // The outer await yields the task returned by the lambda, and the second await
                // waits for that work itself and rethrows its exceptions.
                await await _webView.InvokeAsync(async () => await action());
                return;
            }

            await action();
        }


        private async Task<string> ExecuteScriptAsync(string js)
        {
            return await UI(async () =>
            {
                // Fails fast when InitializeAsync has not created the core yet.
                if (_webView.CoreWebView2 == null)
                    throw new InvalidOperationException("WebView2 is not initialized.");

                // The result arrives JSON-encoded, so a script returning OK yields "OK" with its
                // quotes; callers trim or deserialize accordingly.
                return await _webView.CoreWebView2.ExecuteScriptAsync(js);
            });
        }

        #endregion



        public DeepSeekChatController(WebView2 webView)
        {
            _webView = webView ?? throw new ArgumentNullException(nameof(webView));
        }

        public async Task InitializeAsync()
        {
            await UI(async () =>
            {
                // Ensure WebView2 core is initialized
                if (_webView.CoreWebView2 == null)
                {
                    await _webView.EnsureCoreWebView2Async();
                }

                // Wait for navigation to DeepSeek chat page
                var navTcs = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);

                // The handler removes itself so later navigations cannot complete this wait again.
                void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
                {
                    _webView.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
                    navTcs.TrySetResult(e.IsSuccess);
                }

                // Subscribing before Navigate ensures a fast completion cannot be missed; the wait
                // below has no timeout.
                _webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;

                _webView.CoreWebView2.Navigate(ChatUrl);

                bool success = await navTcs.Task;
                if (!success)
                {
                    throw new Exception("DeepSeek page navigation failed.");
                }

         
            });
        }

        public async Task TypeMessageAsync(string message)
        {
            // Serializing turns the text into a valid JavaScript string literal, so quotes,
            // backslashes and newlines survive: He said "hi" becomes "He said \"hi\"".
            string jsonMessage = JsonSerializer.Serialize(message);

            // In this interpolated verbatim string, doubled braces produce literal JavaScript
            // braces and doubled quotes produce a single quote character.
            string js = $@"
(function() {{
    const textarea =
        document.querySelector(
            'textarea[placeholder=""Message DeepSeek""]'
        );

    if (!textarea)
        return 'NO_TEXTAREA';

    const setter =
        Object.getOwnPropertyDescriptor(
            window.HTMLTextAreaElement.prototype,
            'value'
        ).set;

    setter.call(textarea, {jsonMessage});

    textarea.dispatchEvent(
        new Event('input', {{ bubbles: true }})
    );

    textarea.dispatchEvent(
        new Event('change', {{ bubbles: true }})
    );

    return 'OK';
}})();
";

            // Assigning through the prototype's native value setter, then dispatching bubbling
            // input and change events, lets page scripts that listen for those events register the
            // text.
            string result = await ExecuteScriptAsync(js);

            // Trimming strips the JSON quotes so the sentinel compares as plain text.
            if (result.Trim('"') == "NO_TEXTAREA")
            {
                throw new Exception("DeepSeek textarea not found.");
            }
        }

        public async Task PressEnterAsync()
        {
            // Falls back to a textarea named search when the placeholder selector matches nothing.
            string js = @"
(function() {

    const textarea =
        document.querySelector(
            'textarea[placeholder=""Message DeepSeek""]'
        ) ||
        document.querySelector(
            'textarea[name=""search""]'
        );

    if (!textarea)
        return 'NO_TEXTAREA';

    textarea.focus();

    textarea.dispatchEvent(
        new KeyboardEvent('keydown', {
            key: 'Enter',
            code: 'Enter',
            keyCode: 13,
            which: 13,
            bubbles: true,
            cancelable: true
        })
    );

    return 'OK';

})();
";

            string result = await ExecuteScriptAsync(js);

            if (result.Trim('"') == "NO_TEXTAREA")
            {
                throw new Exception("DeepSeek textarea not found.");
            }
        }

        /// <summary>
        /// Typing must precede the Enter key, with a pause between them so the page can take in the
        /// new value first.
        /// </summary>
        public async Task SendMessageAsync(string message)
        {
            await TypeMessageAsync(message);

            // Small delay so React updates state
            await Task.Delay(100);

            await PressEnterAsync();
        }

        public async Task<string> GetLastResponseTextAsync()
        {
            // Takes the last visible element whose class contains ds-message; the first regex
            // folds any whitespace run ending in a newline into one newline, so 'a  \n\nb' becomes
            // 'a\nb'.
            string js = @"
(function() {

    function isVisible(element) {

        const rect =
            element.getBoundingClientRect();

        const style =
            window.getComputedStyle(element);

        return (
            rect.width > 0 &&
            rect.height > 0 &&
            style.visibility !== 'hidden' &&
            style.display !== 'none'
        );
    }

    function normalizeText(text) {

        return (text || '')
            .replace(/\s+\n/g, '\n')
            .replace(/\n{3,}/g, '\n\n')
            .trim();
    }

    const messages = [
        ...document.querySelectorAll(
            '[class*=""ds-message""]'
        )
    ].filter(isVisible);

    if (messages.length === 0)
        return '';

    const lastMessage =
        messages[messages.length - 1];

    return normalizeText(
        lastMessage.innerText ||
        lastMessage.textContent ||
        ''
    );

})();
";

            string raw = await ExecuteScriptAsync(js);

            // A null script result comes back as the text null; an empty string comes back as two
            // quote characters and deserializes to empty.
            if (string.IsNullOrWhiteSpace(raw) || raw == "null")
            {
                return string.Empty;
            }

            try
            {
                return JsonSerializer.Deserialize<string>(raw)
                       ?? string.Empty;
            }
            catch
            {
                // Output that is not a JSON string also yields an empty result instead of
                // throwing.
                return string.Empty;
            }
        }

        /// <summary>
        /// Polls about every 200 ms; text must be non-empty and identical across polls for at least
        /// settleMs, and each change restarts that window, so with the defaults text steady for
        /// 1200 ms is returned.
        /// </summary>
        public async Task<string> WaitForResponseAsync(int settleMs = 1200, int timeoutMs = 60000)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            string lastText = "";
            DateTime lastChange = DateTime.UtcNow;

            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                string current = await GetLastResponseTextAsync();

                if (!string.IsNullOrWhiteSpace(current))
                {
                    if (current != lastText)
                    {
                        lastText = current;
                        lastChange = DateTime.UtcNow;
                    }
                    else
                    {
                        // Text stopped changing → assume complete
                        var unchangedFor = DateTime.UtcNow - lastChange;

                        if (unchangedFor.TotalMilliseconds >= settleMs)
                        {
                            return current;
                        }
                    }
                }

                await Task.Delay(200);
            }

            throw new TimeoutException("DeepSeek response did not settle within timeout.");
        }

        public async Task<string> AskAsync(string message)
        {
            await SendMessageAsync(message);

            // A short pause before polling gives the page time to begin its reply.
            await Task.Delay(500);

            return await WaitForResponseAsync();
        }
    }
}
