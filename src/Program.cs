using System;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// The first argument, when given, is the address of the chat page.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();

        var form = new MainForm();
        if (args.Length > 0)
            form.Config.DeepSeek.ChatUrl = args[0];

        Application.Run(form);
    }
}
