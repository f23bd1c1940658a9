using System;
using System.Threading.Tasks;

namespace TopazHD
{
    public partial class GemViewDevice
    {
        /// <summary>
        /// Runs the action on the signing window's GUI thread; the task completes when it has run.
        /// </summary>
        private Task AsyncExecuteInGUIThread(Action action)
        {
            var done = new TaskCompletionSource<bool>();
            _GVForm.BeginInvoke(new Action(() =>
            {
                try
                {
                    action();
                    done.SetResult(true);
                }
                catch (Exception e)
                {
                    log.Debug($"Exception in the GUI thread. Msg: {e.Message}");
                    done.SetException(e);
                }
            }));
            return done.Task;
        }
    }
}
