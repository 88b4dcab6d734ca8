/*
 * Wraps user32 calls that keep a WinForms form above another application's window. SetOwner ties
 * the form to that window, KeepOnTop re-asserts topmost z-order without taking focus, and Raise
 * restores the form and forces it into the foreground. Every method reads form.Handle, which
 * creates the handle if it is missing, so calls belong on the form's UI thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MobileWaiter.IikoPlugin
{
    internal static class Front
    {
        /// <summary>
        /// Passed as the insert-after handle to SetWindowPos, this places the window in the topmost
        /// band, above all non-topmost windows.
        /// </summary>
        private static readonly IntPtr HwndTopmost = new IntPtr(-1);

        private const uint SwpNoMove = 0x0002;
        private const uint SwpNoSize = 0x0001;
        private const uint SwpShowWindow = 0x0040;
        private const uint SwpNoActivate = 0x0010;
        private const int GwlHwndParent = -8;
        private const int SwRestore = 9;

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr pid);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int cmd);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// SetWindowLongPtr is exported only by 64-bit user32, so a 32-bit process has to call
        /// SetWindowLong instead; SetOwner picks one by IntPtr.Size.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int index, IntPtr value);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong32(IntPtr hWnd, int index, int value);

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);

        public static void SetOwner(Form form, IntPtr owner)
        {
            // A zero owner is skipped, and so is the form's own handle, because a window can't own
            // itself.
            if (owner == IntPtr.Zero || owner == form.Handle) return;

            // Setting GWL_HWNDPARENT on a top-level window changes its owner, so Windows keeps the
            // form above the owner and hides it when the owner is minimized.
            if (IntPtr.Size == 8)
                SetWindowLongPtr64(form.Handle, GwlHwndParent, owner);
            else
                SetWindowLong32(form.Handle, GwlHwndParent, owner.ToInt32());
        }

        /// <summary>Без активации: для тика таймера, чтобы не отнимать фокус
        /// у элементов на вкладке настроек.</summary>
        public static void KeepOnTop(Form form)
        {
            SetWindowPos(form.Handle, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpShowWindow | SwpNoActivate);
        }

        /// <summary>Вернуть окно в самый верх.</summary>
        public static void Raise(Form form)
        {
            var handle = form.Handle;

            ShowWindow(handle, SwRestore);
            form.TopMost = true;
            SetWindowPos(handle, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpShowWindow);

            // The foreground window usually belongs to another thread, so its thread id is looked
            // up to share input state with it.
            var iiko = GetForegroundWindow();
            uint ourThread = GetCurrentThreadId();
            uint iikoThread = iiko == IntPtr.Zero ? 0 : GetWindowThreadProcessId(iiko, IntPtr.Zero);

            // Attaching the input queues lets SetForegroundWindow succeed from a thread that
            // doesn't own the foreground. This is skipped when there is no foreground window or it
            // already belongs to this thread.
            bool attached = iikoThread != 0 && iikoThread != ourThread && AttachThreadInput(ourThread, iikoThread, true);

            try
            {
                // Нажатие и отпускание Alt.
                keybd_event(0x12, 0, 0, UIntPtr.Zero);
                // The synthetic keystroke makes this process the source of the last input event,
                // which Windows checks before letting SetForegroundWindow move the foreground.
                keybd_event(0x12, 0, 0x0002, UIntPtr.Zero);

                BringWindowToTop(handle);
                SetForegroundWindow(handle);

                form.Activate();
            }
            finally
            {
                // Detaching in finally keeps the two threads from staying linked if activation
                // throws.
                if (attached) AttachThreadInput(ourThread, iikoThread, false);
            }
        }
    }
}
