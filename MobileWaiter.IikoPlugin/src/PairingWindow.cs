using System;
using System.Threading;
using System.Windows.Forms;
using MobileWaiter.Api;
using MobileWaiter.Core;

namespace MobileWaiter.IikoPlugin
{
    internal static class PairingWindow
    {
        private static readonly object Lock = new object();
        private static PairingForm _current;
        private static bool _opening;

        /// <summary>
        /// Only one pairing window exists at a time. A second call brings the open one to the front
        /// and returns; while the window is still opening, it just returns.
        /// </summary>
        public static void Show(WaiterService service, IikoPos pos, string publicUrl, Action<string> log)
        {
            lock (Lock)
            {
                if (_opening) return;
                if (_current != null && !_current.IsDisposed)
                {
                    var open = _current;
                    // BeginInvoke is needed because the form belongs to its own UI thread.
                    // Touching it directly from here would be a cross-thread call. Before its
                    // handle exists the form can't take it; it comes to the front as it opens.
                    if (open.IsHandleCreated) open.BeginInvoke(new Action(() => Front.Raise(open)));
                    return;
                }
                _opening = true;
            }

            // Taken before the new form exists, so this is whatever window is in front now. It
            // later becomes the form's owner.
            var iiko = Front.GetForegroundWindow();

            var thread = new Thread(() =>
            {
                try
                {
                    var form = new PairingForm(service, pos, publicUrl, iiko, log);
                    lock (Lock) { _current = form; _opening = false; }

                    Application.Run(form);
                }
                catch (Exception ex)
                {
                    log("Окно подключения не открылось: " + ex);
                }
                finally
                {
                    // Cleared even when the form failed to open, so the next Show starts a fresh
                    // window.
                    lock (Lock) { _current = null; _opening = false; }
                }
            });

            // Windows Forms needs an STA thread. Background, so an open window doesn't keep the
            // process alive.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
