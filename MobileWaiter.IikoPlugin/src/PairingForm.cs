/*
 * A topmost dialog that shows a pairing QR code and a one-time code, with the settings pages as
 * extra tabs, and closes itself once a new phone is registered. The constructor builds the
 * controls, records the device count and starts a one-second timer. Each tick of RefreshPairing
 * compares the count against that starting number, keeps the window on top and redraws the QR only
 * when the pairing code changes. OnShown makes the form owned by the window handle passed in and
 * pulls it to the front. OnFormClosed stops the timer and frees the last bitmap.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MobileWaiter.Api;
using MobileWaiter.Core;

namespace MobileWaiter.IikoPlugin
{
    internal sealed class PairingForm : Form
    {
        private static readonly Color Ink = Color.FromArgb(29, 29, 27);
        private static readonly Color Muted = Color.FromArgb(107, 106, 102);
        private static readonly Color Accent = Color.FromArgb(47, 93, 76);

        private readonly WaiterService _service;
        private readonly string _publicUrl;
        private readonly PictureBox _qr;
        private readonly Label _code;
        private readonly Label _status;
        private readonly System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Device count when the form opened; a higher count on any tick means a phone paired
        /// during this session.
        /// </summary>
        private readonly int _devicesAtStart;
        /// <summary>
        /// Code currently drawn; RefreshPairing skips rebuilding the QR while the service keeps
        /// returning the same code.
        /// </summary>
        private string _shownCode;
        private TabControl _tabs;
        /// <summary>
        /// Window that was in the foreground when the dialog was requested; it becomes this form's
        /// owner in OnShown.
        /// </summary>
        private readonly IntPtr _iiko;

        public PairingForm(WaiterService service, IikoPos pos, string publicUrl, IntPtr iiko, Action<string> log)
        {
            _iiko = iiko;
            _service = service;
            _publicUrl = publicUrl;
            _devicesAtStart = service.Devices.Devices.Count;

            Text = "QuaveNix — подключение и настройки";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.White;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            ClientSize = new Size(540, 740);
            Font = new Font("Segoe UI", 11);

            // Controls fill the seven rows in the order they are added: title, hint, QR (300 px),
            // code, address, status (takes the remaining height) and the close button (64 px).
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 7,
                Padding = new Padding(24),
                BackColor = Color.White
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 300));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));

            layout.Controls.Add(TextLabel("Подключить телефон", 18, FontStyle.Bold, Ink));
            layout.Controls.Add(TextLabel("В приложении QuaveNix нажмите «Сканировать QR» и наведите камеру на код. Или введите адрес и цифры вручную.", 11, FontStyle.Regular, Muted));

            _qr = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0, 8, 0, 8) };
            layout.Controls.Add(_qr);

            _code = TextLabel("", 40, FontStyle.Bold, Ink);
            _code.Font = new Font("Consolas", 40, FontStyle.Bold);
            layout.Controls.Add(_code);

            layout.Controls.Add(TextLabel("Адрес кассы: " + publicUrl + "\nКод одноразовый, действует 10 минут.", 11, FontStyle.Regular, Muted));

            _status = TextLabel("", 14, FontStyle.Bold, Accent);
            layout.Controls.Add(_status);

            var close = new Button
            {
                Text = "Закрыть",
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                BackColor = Accent,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            close.FlatAppearance.BorderSize = 0;
            close.Click += (_, __) => Close();
            layout.Controls.Add(close);

            _tabs = new TabControl
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 12),
                Padding = new Point(14, 6)
            };

            var pairingPage = new TabPage("Подключение") { BackColor = Color.White };
            pairingPage.Controls.Add(layout);
            _tabs.TabPages.Add(pairingPage);

            // A failure while building the settings tabs is only logged, so pairing still works
            // with the single tab.
            try
            {
                _tabs.TabPages.AddRange(SettingsPages.Build(service, pos, log));
            }
            catch (Exception ex)
            {
                log("Вкладки настроек не открылись: " + ex.Message);
            }

            Controls.Add(_tabs);

            _timer = new System.Windows.Forms.Timer { Interval = 1000 };
            _timer.Tick += (_, __) => RefreshPairing();
            // Called once before the timer starts, so the first code and QR appear at once rather
            // than after a second.
            RefreshPairing();
            _timer.Start();
        }

        private static Label TextLabel(string text, float size, FontStyle style, Color color)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", size, style),
                ForeColor = color,
                MaximumSize = new Size(472, 0),
                Margin = new Padding(0, 4, 0, 4)
            };
        }

        private void RefreshPairing()
        {
            // Example: the form opens with 2 devices and a phone pairs, so the count becomes 3 > 2
            // and success is shown. The empty-status check makes this branch run at most once.
            if (_service.Devices.Devices.Count > _devicesAtStart && _status.Text.Length == 0)
            {
                // Если открыта вкладка настроек, окно не закрывается,
                // чтобы не сбросить несохранённые изменения.
                var onSettingsTab = _tabs != null && _tabs.SelectedIndex != 0;

                // On a settings tab the success branch is skipped and the tick goes on refreshing
                // the code, so the count check repeats every second until the pairing tab is
                // selected.
                if (!onSettingsTab)
                {
                    _status.Text = "Телефон подключён ✓";
                    _qr.Visible = false;
                    _code.Text = "";

                    // A separate one-shot timer keeps the success message visible for 2.5 seconds
                    // before closing. The refresh timer is stopped so that no further ticks run.
                    var closeLater = new System.Windows.Forms.Timer { Interval = 2500 };
                    closeLater.Tick += (_, __) =>
                    {
                        closeLater.Stop();
                        Close();
                    };
                    closeLater.Start();
                    _timer.Stop();
                    return;
                }
            }

            // Вернуть окно поверх кассы — только когда его никто не трогает.
            if (!ContainsFocus) Front.KeepOnTop(this);

            var code = _service.Devices.GetPairingCode();
            // Returning here also avoids decoding and allocating a new bitmap every second.
            if (code == _shownCode) return;

            _shownCode = code;
            _code.Text = code;

            using (var stream = new MemoryStream(AdminPage.PairingQrPng(_publicUrl, code)))
            using (var image = Image.FromStream(stream))
            {
                var old = _qr.Image;
                // The Bitmap copy detaches the image from the stream. An image from
                // Image.FromStream needs its stream open for its whole life, and this stream is
                // disposed at the end of the using.
                _qr.Image = new Bitmap(image);
                // The previous bitmap is disposed only after the PictureBox points at the new one,
                // so it never paints a disposed image.
                old?.Dispose();
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // The handle exists by OnShown, so ownership and the foreground switch can be applied
            // here; the owner is set before raising.
            Front.SetOwner(this, _iiko);
            Front.Raise(this);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Releases the timer and the last QR bitmap. RefreshPairing only disposes the bitmaps it
            // replaces.
            _timer.Stop();
            _timer.Dispose();
            _qr.Image?.Dispose();
            base.OnFormClosed(e);
        }
    }
}
