/*
 * Builds four settings tab pages that edit a private copy of the service's settings. Each page is
 * a single-column TableLayoutPanel filled top to bottom with checkboxes or radio buttons,
 * explanation labels, a save button and a status label. Every save button calls the same Save
 * local function. Save reads the controls of all four pages into the copy, writes it to disk,
 * applies it to the running service and POS, and reports the result on all four status labels.
 * Nothing is stored until a save button is pressed.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MobileWaiter.Core;

namespace MobileWaiter.IikoPlugin
{
    internal static class SettingsPages
    {
        private static readonly Color Ink = Color.FromArgb(29, 29, 27);
        private static readonly Color Muted = Color.FromArgb(107, 106, 102);
        private static readonly Color Accent = Color.FromArgb(47, 93, 76);

        /// <summary>
        /// Item type for the payment list: CheckedListBox displays ToString, and Save reads Id back
        /// from the checked items.
        /// </summary>
        private sealed class Entry
        {
            public Entry(Guid id, string name, string kind)
            {
                Id = id;
                Name = name;
                Kind = kind;
            }

            public Guid Id { get; }
            public string Name { get; }
            public string Kind { get; }

            public override string ToString()
            {
                return Name + "   ·  " + Kind;
            }
        }

        public static TabPage[] Build(WaiterService service, IikoPos pos, Action<string> log)
        {
            // Edits go into a copy, so unsaved changes don't reach the service; the same copy is
            // overwritten on each save.
            var s = service.Settings.Copy();
            // One status label per page, because a control can have only one parent. Status writes
            // the same text and colour to all four, so the result shows on whichever page is open.
            var statuses = Enumerable.Range(0, 4).Select(_ => new Label
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                ForeColor = Accent,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Margin = new Padding(0, 6, 0, 0),
                MaximumSize = new Size(460, 0)
            }).ToArray();

            void Status(string text, Color color)
            {
                foreach (var label in statuses)
                {
                    label.ForeColor = color;
                    label.Text = text;
                }
            }

            // ------------------------------------------------------------ Payment

            var paymentPage = Page("Оплата");
            var paymentLayout = Layout();

            var allowPay = Check("Разрешить расчёт с телефона", s.AllowPayment);
            var allowBill = Check("Разрешить пречек с телефона", s.AllowBill);

            var list = new CheckedListBox
            {
                Dock = DockStyle.Fill,
                CheckOnClick = true,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 12),
                IntegralHeight = false
            };

            // Each item starts checked when the POS reports that payment type as enabled.
            foreach (var entry in pos.PaymentTypesForSettings())
                list.Items.Add(new Entry(entry.Id, entry.Name, entry.Kind), entry.Enabled);

            // The list is greyed out while phone payment is off, but its checks are still saved.
            allowPay.CheckedChanged += (_, __) => list.Enabled = allowPay.Checked;
            list.Enabled = allowPay.Checked;

            // Rows 0–3 fit the two checkboxes and two labels, row 4 gives the list all spare
            // height and row 5 holds the save button. The status label lands in a row added after
            // them.
            for (int i = 0; i < 4; i++) paymentLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            paymentLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            paymentLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            paymentLayout.Controls.Add(allowBill);
            paymentLayout.Controls.Add(allowPay);
            paymentLayout.Controls.Add(TextLabel("Выключено — официант не видит кнопку «Расчёт» и не закрывает счета." +
                " Включено — рассчитывает только тот, у кого в iiko есть право принимать оплату."));
            paymentLayout.Controls.Add(TextLabel("Способы оплаты в телефоне. Акты, кредиты и питание персонала обычно не нужны."));
            paymentLayout.Controls.Add(list);
            paymentPage.Controls.Add(paymentLayout);

            // ------------------------------------------------------ Customers

            var customersPage = Page("Гости и скидки");
            var customersLayout = Layout();

            var allowCustomers = Check("Привязка гостя к заказу", s.AllowCustomers);
            var allowNew = Check("Заводить новых гостей с телефона", s.AllowNewCustomers);
            // New guests depend on guest binding, so this option is disabled while binding is off;
            // its checked state is still saved as it is.
            allowCustomers.CheckedChanged += (_, __) => allowNew.Enabled = allowCustomers.Checked;
            allowNew.Enabled = allowCustomers.Checked;

            var allowDiscounts = Check("Скидки и ценовые категории", s.AllowDiscounts);

            // Eight auto rows hold three checkboxes, three labels, the save button and the status.
            // The ninth, percentage row stays empty and takes the spare height, so everything
            // stays at the top.
            for (int i = 0; i < 8; i++) customersLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            customersLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            customersLayout.Controls.Add(allowCustomers);
            customersLayout.Controls.Add(TextLabel("Поиск гостя по телефону или имени, номер карты, NFC-карта." +
                " Бонусы и скидки программы лояльности iiko начисляет сама касса, когда гость привязан к заказу."));
            customersLayout.Controls.Add(allowNew);
            customersLayout.Controls.Add(TextLabel("Выключено — гостей заводят только на кассе, официант находит и привязывает." +
                " Включено — в телефоне появится кнопка «Новый гость»: имя, телефон и номер карты."));
            customersLayout.Controls.Add(allowDiscounts);
            customersLayout.Controls.Add(TextLabel("Права на скидки проверяет касса: без права официанта приложение попросит PIN менеджера."));

            customersPage.Controls.Add(customersLayout);

            // ------------------------------------------------------ Marking

            var markingPage = Page("Маркировка");
            var markingLayout = Layout();

            // The stored mode is normalized before the comparison; if it matches none of the three
            // modes, no radio starts checked.
            var mode = MarkModes.Normalize(s.MarkMode);

            // All three radios share one parent container, so WinForms keeps at most one of them
            // checked.
            var askRadio = Radio("Спрашивать после добавления", mode == MarkModes.Ask);
            var scanRadio = Radio("Требовать марку", mode == MarkModes.Scan);
            var laterRadio = Radio("Не спрашивать", mode == MarkModes.Later);

            // Nine auto rows for the radios, their labels, the warning label, the save button and
            // the status, then an empty filler row.
            for (int i = 0; i < 9; i++) markingLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            markingLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            markingLayout.Controls.Add(askRadio);
            markingLayout.Controls.Add(TextLabel("После отправки маркированного товара телефон спросит: «Привязать марки сейчас?» — можно «Позже»."));
            markingLayout.Controls.Add(scanRadio);
            markingLayout.Controls.Add(TextLabel("Сканер открывается сразу после отправки. Пропустить можно, но марка всё равно понадобится до пречека."));
            markingLayout.Controls.Add(laterRadio);
            markingLayout.Controls.Add(TextLabel("Ничего не открывается. У позиции значок «привязать марку» — официант нажмёт, когда марка будет под рукой."));
            // Uses the accent colour; this note applies to all three modes.
            markingLayout.Controls.Add(TextLabel("В любом режиме iiko не печатает пречек и не закрывает заказ, пока у маркированных товаров нет марок.", Accent));

            markingPage.Controls.Add(markingLayout);

            // ------------------------------------------------------ Report

            var reportPage = Page("Кабинет официанта");
            var reportLayout = Layout();

            var allowHistory = Check("Показывать историю закрытых заказов", s.AllowHistory);
            var showRating = Check("Показывать рейтинг официантов", s.ShowRating);

            for (int i = 0; i < 5; i++) reportLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            reportLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            reportLayout.Controls.Add(TextLabel("В телефоне у официанта есть личный кабинет: выручка, число заказов, средний чек и гости за сегодня, вчера, неделю и месяц."));
            reportLayout.Controls.Add(allowHistory);
            reportLayout.Controls.Add(TextLabel("Официант видит свои оплаченные заказы: стол, блюда, сумму и способ оплаты. Чужие заказы не видны."));
            reportLayout.Controls.Add(showRating);
            reportLayout.Controls.Add(TextLabel("Место официанта среди коллег по выручке за выбранный период."));
            reportPage.Controls.Add(reportLayout);

            // Shared by all four save buttons, so saving from any page stores the state of every
            // page, including edits made on other tabs.
            void Save()
            {
                s.AllowHistory = allowHistory.Checked;
                s.ShowRating = showRating.Checked;
                // Ask is the fallback: with Scan and Later both unchecked, Ask is stored. This
                // includes the case where no radio was checked at the start.
                s.MarkMode = scanRadio.Checked ? MarkModes.Scan : laterRadio.Checked ? MarkModes.Later : MarkModes.Ask;
                s.AllowPayment = allowPay.Checked;
                s.AllowBill = allowBill.Checked;
                // Only checked entries are stored, by Id. Unchecking everything stores an empty
                // list, not null.
                s.PaymentTypes = list.CheckedItems.Cast<Entry>().Select(e => e.Id).ToList();
                s.AllowCustomers = allowCustomers.Checked;
                s.AllowNewCustomers = allowNew.Checked;
                s.AllowDiscounts = allowDiscounts.Checked;

                try
                {
                    // The file is written first. If writing throws, Apply is skipped and the
                    // running service keeps its old settings. If Apply throws, the file is already
                    // written and the error status still appears.
                    SettingsStore.Save(s);
                    SettingsStore.Apply(s, service, pos);
                    log("Настройки QuaveNix: расчёт " + s.AllowPayment + ", пречек " + s.AllowBill +
                        ", гости " + s.AllowCustomers + ", новые гости " + s.AllowNewCustomers + ", скидки " + s.AllowDiscounts +
                        ", марки " + s.MarkMode + ", история " + s.AllowHistory + ", рейтинг " + s.ShowRating +
                        "; оплата: " + string.Join(", ", list.CheckedItems.Cast<Entry>().Select(e => e.Name)));
                    Status("Сохранено ✓  Телефоны увидят изменения при следующем входе", Accent);
                }
                catch (Exception ex)
                {
                    // The red status shows the exception message on every page; the copy keeps the
                    // values just read from the controls.
                    Status("Не удалось сохранить: " + ex.Message, Color.FromArgb(179, 38, 30));
                }
            }

            // Each page gets its own button, because one control can't sit in four layouts, but
            // all of them call the same Save.
            paymentLayout.Controls.Add(SaveButton(Save));
            customersLayout.Controls.Add(SaveButton(Save));
            markingLayout.Controls.Add(SaveButton(Save));
            reportLayout.Controls.Add(SaveButton(Save));

            // The status labels follow the save buttons, in the next row of each layout.
            paymentLayout.Controls.Add(statuses[0]);
            customersLayout.Controls.Add(statuses[1]);
            markingLayout.Controls.Add(statuses[2]);
            reportLayout.Controls.Add(statuses[3]);

            return new[] { paymentPage, customersPage, markingPage, reportPage };
        }

        private static TabPage Page(string title)
        {
            return new TabPage(title) { BackColor = Color.White, Padding = new Padding(16) };
        }

        private static TableLayoutPanel Layout()
        {
            // Has no row styles of its own; Build adds them per page, and rows are filled as
            // controls are added.
            return new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, BackColor = Color.White };
        }

        private static CheckBox Check(string text, bool on)
        {
            return new CheckBox
            {
                Text = text,
                Checked = on,
                AutoSize = true,
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                ForeColor = Ink,
                Margin = new Padding(0, 8, 0, 4),
                MaximumSize = new Size(460, 0)
            };
        }

        private static RadioButton Radio(string text, bool on)
        {
            return new RadioButton
            {
                Text = text,
                Checked = on,
                AutoSize = true,
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                ForeColor = Ink,
                Margin = new Padding(0, 8, 0, 4),
                MaximumSize = new Size(460, 0)
            };
        }

        /// <summary>
        /// Defaults to the Muted colour; the 24 px left margin indents each explanation under the
        /// control above it.
        /// </summary>
        private static Label TextLabel(string text, Color? color = null)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 11),
                ForeColor = color ?? Muted,
                MaximumSize = new Size(460, 0),
                Margin = new Padding(24, 0, 0, 8)
            };
        }

        private static Button SaveButton(Action save)
        {
            // Top-docked so the button spans the cell width but keeps its 56 px height.
            // FlatAppearance has no setter, so the nested initializer only sets BorderSize on its
            // existing object.
            var button = new Button
            {
                Text = "Сохранить",
                Dock = DockStyle.Top,
                Height = 56,
                FlatStyle = FlatStyle.Flat,
                BackColor = Accent,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 12, 0, 0),
                FlatAppearance = { BorderSize = 0 }
            };

            button.Click += (_, __) => save();

            return button;
        }
    }
}
