using System;
using System.Windows.Forms;
using deepSkull.DeepseekAgent;

/// <summary>
/// Shows the visible browser above a log and a one-line input. The input sends its text to the
/// chat page once the model has been given its instructions.
/// </summary>
internal class MainForm : Form
{
    public Config Config { get; } = new Config();

    private readonly TextBox _log = new TextBox
    {
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        Dock = DockStyle.Bottom,
        Height = 200
    };

    private readonly TextBox _input = new TextBox { Dock = DockStyle.Bottom, Enabled = false };

    public MainForm()
    {
        Text = "deepSkull";
        Width = 800;
        Height = 600;

        Config.VisibleWebView.Dock = DockStyle.Fill;
        Config.HiddenWebView.Visible = false;

        // Docking runs from the last control added, so the input lies under the log.
        Controls.Add(Config.VisibleWebView);
        Controls.Add(Config.HiddenWebView);
        Controls.Add(_log);
        Controls.Add(_input);

        Load += OnLoad;
        _input.KeyDown += OnInputKeyDown;
    }

    private async void OnLoad(object sender, EventArgs e)
    {
        try
        {
            await Config.DeepSeek.InitializeAsync();
            await Config.DeepSeek.AskAsync(Prompt.ConfigPrompt);
            _input.Enabled = true;
        }
        catch (Exception ex)
        {
            Log(ex.Message);
        }
    }

    private async void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter)
            return;

        e.SuppressKeyPress = true;
        string message = _input.Text;
        _input.Clear();
        Log(message);

        try
        {
            var response = Extract.ParseAgentResponse(await Config.DeepSeek.AskAsync(message));

            foreach (string error in response.ParseErrors)
                Log("wrong format: " + error);

            // No executor exists yet, so operations other than UserSay are only named.
            foreach (var operation in response.Operations)
                Log(operation.Kind == Extract.AgentOperationKind.UserSay
                    ? (string)operation.Request
                    : operation.Kind.ToString());
        }
        catch (Exception ex)
        {
            Log(ex.Message);
        }
    }

    private void Log(string line)
    {
        _log.AppendText(line + Environment.NewLine);
    }
}
