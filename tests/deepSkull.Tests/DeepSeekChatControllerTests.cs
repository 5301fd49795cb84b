/*
 * Runs the chat controller against the local index.html page on one shared STA thread with a
 * message loop, so awaits resume on a Windows Forms synchronization context as they do in the
 * program. OnUiThread posts a test delegate to that context and passes its outcome to a task xUnit
 * can await. WithConfig adds a fresh Config and disposes both web views afterwards. The two facts
 * check that AskAsync returns the text sent, and which exceptions and messages come from an
 * uninitialized controller, a failed navigation and a page without a textarea.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class DeepSeekChatControllerTests
{
    /// <summary>
    /// The chat page stand-in, copied beside the tests.
    /// </summary>
    internal static readonly string PageUrl =
        new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "index.html")).AbsoluteUri;

    /// <summary>
    /// One STA thread with a Windows Forms message loop, as the program runs. It is shared, since
    /// Mono's Windows Forms posts every synchronization context's work to the first such thread.
    /// </summary>
    private static readonly Lazy<SynchronizationContext> UiContext = new Lazy<SynchronizationContext>(() =>
    {
        // The context is created on the new thread so that it belongs to that thread; the Result
        // below blocks the first caller until the context exists, and Lazy builds it only once.
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            ready.SetResult(new WindowsFormsSynchronizationContext());
            // Run without a form keeps the loop alive for the whole test process, and IsBackground
            // lets the process exit anyway.
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    });

    internal static Task OnUiThread(Func<Task> test)
    {
        // Asynchronous continuations keep the awaiting test code from running inline on the UI
        // thread when the result is set.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        UiContext.Value.Post(async _ =>
        {
            try
            {
                await test();
                done.SetResult(true);
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        }, null);
        return done.Task;
    }

    private static Task WithConfig(Func<Config, Task> test) => OnUiThread(async () =>
    {
        var config = new Config();
        try
        {
            await test(config);
        }
        finally
        {
            // The finally block disposes both views even when the test throws, which in the stub
            // quits each chromedriver session.
            config.HiddenWebView.Dispose();
            config.VisibleWebView.Dispose();
        }
    });

    [Fact(Timeout = 60000)]
    public Task AskAsyncReturnsTheAnswer() => WithConfig(async config =>
    {
        config.DeepSeek.ChatUrl = PageUrl;
        await config.DeepSeek.InitializeAsync();

        // The message mixes double quotes, single quotes and a newline, and the answer must come
        // back exactly equal to it.
        const string message = "first \"line\"\nsecond 'line'";
        Assert.Equal(message, await config.DeepSeek.AskAsync(message));
    });

    [Fact(Timeout = 60000)]
    public Task ErrorPaths() => WithConfig(async config =>
    {
        var chat = config.DeepSeek;
        // Before InitializeAsync, reading the last response throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => chat.GetLastResponseTextAsync());

        // A missing file makes navigation fail, and InitializeAsync reports it with this message.
        chat.ChatUrl = PageUrl.Replace("index.html", "missing.html");
        var failed = await Assert.ThrowsAsync<Exception>(() => chat.InitializeAsync());
        Assert.Equal("DeepSeek page navigation failed.", failed.Message);

        // about:blank loads without error but has no textarea, so typing and pressing Enter fail,
        // while the last response reads as an empty string and waiting ends in a timeout after 500
        // ms.
        chat.ChatUrl = "about:blank";
        await chat.InitializeAsync();
        Assert.Equal("DeepSeek textarea not found.", (await Assert.ThrowsAsync<Exception>(() => chat.TypeMessageAsync("hi"))).Message);
        Assert.Equal("DeepSeek textarea not found.", (await Assert.ThrowsAsync<Exception>(() => chat.PressEnterAsync())).Message);

        Assert.Equal("", await chat.GetLastResponseTextAsync());
        await Assert.ThrowsAsync<TimeoutException>(() => chat.WaitForResponseAsync(timeoutMs: 500));
    });
}
