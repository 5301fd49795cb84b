using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class MainFormTests
{
    [Fact(Timeout = 60000)]
    public Task UserSayTypedIntoTheInputShowsInTheLog() => DeepSeekChatControllerTests.OnUiThread(async () =>
    {
        using (var form = new MainForm())
        {
            form.Config.DeepSeek.ChatUrl = DeepSeekChatControllerTests.PageUrl;
            var boxes = form.Controls.OfType<TextBox>().ToArray();
            TextBox log = boxes[0], input = boxes[1];
            form.Show();

            while (!input.Enabled)
                await Task.Delay(100);

            // Without a window manager under Xvfb no form is active, so SendKeys reaches nothing:
            // the text is typed and Enter is pressed through the control's own key handling.
            input.Text = "<UserSay>hello</UserSay>";
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(input, new object[] { new KeyEventArgs(Keys.Enter) });

            while (!log.Lines.Contains("hello"))
                await Task.Delay(100);
        }
    });
}
