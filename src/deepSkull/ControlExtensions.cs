using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace deepSkull
{
    /// <summary>
    /// Control.InvokeAsync of later Windows Forms versions, which net48 lacks.
    /// </summary>
    internal static class ControlExtensions
    {
        /// <summary>
        /// Runs the callback on the control's thread and returns its result, or its exception.
        /// </summary>
        public static Task<T> InvokeAsync<T>(this Control control, Func<T> callback)
        {
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

            control.BeginInvoke(new Action(() =>
            {
                try
                {
                    tcs.SetResult(callback());
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }));

            return tcs.Task;
        }
    }
}
