/*
 * Creates two WebView2 controls and gives the hidden one to a chat controller that drives the page
 * inside it.
 */
using Microsoft.Web.WebView2.WinForms;
using deepSkull;

internal class Config
{
    public WebView2 HiddenWebView { get; } = new WebView2();  // Deepseek chat controller
    public WebView2 VisibleWebView { get; } = new WebView2();

    public DeepSeekChatController DeepSeek { get; }

    public Config()
    {
        DeepSeek = new DeepSeekChatController( HiddenWebView);
    }
}
