/*
 * Modal dialog with two drop-down lists, one for the server and one for render quality. The list
 * items are added in the order of ServerProfile.All and RenderResolution.Options, so the Selected
 * properties map an index straight back to its entry. The buttons close the dialog with OK or
 * Cancel, and MainForm reads the selections only on OK.
 */
using System.Drawing;
using System.Windows.Forms;
using SnailPrinter.Printing;

namespace SnailPrinter.Ui
{
    internal sealed class SettingsDialog : Form
    {
        private const int LabelLeft = 18;
        private const int FieldLeft = 90;
        private const int FieldWidth = 266;

        private readonly ComboBox _serverCombo;
        private readonly ComboBox _qualityCombo;

        /// <summary>
        /// current must not be null, because IndexOf reads its Id.
        /// </summary>
        public SettingsDialog(ServerProfile current, string currentQuality)
        {
            Text = "系统设置";
            Font = UiFonts.Normal;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(380, 190);

            _serverCombo = MakeCombo(22);
            foreach (var profile in ServerProfile.All) _serverCombo.Items.Add(profile.Label);
            // An index is set before the dialog is shown, and DropDownList allows no free text, so
            // SelectedIndex is never -1 when the Selected properties are read.
            _serverCombo.SelectedIndex = IndexOf(current);

            _qualityCombo = MakeCombo(62);
            foreach (var option in RenderResolution.Options) _qualityCombo.Items.Add(option.Label);
            _qualityCombo.SelectedIndex = QualityIndex(currentQuality);

            var serverLabel = new Label { Text = "服务器", Left = LabelLeft, Top = 26, Width = 68, AutoSize = false };
            var qualityLabel = new Label { Text = "打印精度", Left = LabelLeft, Top = 66, Width = 68, AutoSize = false };
            var hintLabel = new Label
            {
                Left = LabelLeft,
                Top = 96,
                Width = 348,
                Height = 42,
                AutoSize = false,
                Font = UiFonts.Small,
                ForeColor = Color.DimGray,
                Text = "打印发虚、笔画发毛时：打开打印机驱动的「打印首选项 → 图形」，看里面写的是多少 dpi，在这里选同一档。拿不准就保持「自动」。"
            };
            // A DialogResult on a button closes the dialog and sets the ShowDialog result without
            // a click handler. AcceptButton and CancelButton map Enter and Esc to these buttons.
            var ok = new Button { Text = "确定", Left = 190, Top = 148, Width = 82, Height = 28, DialogResult = DialogResult.OK, Font = UiFonts.Normal };
            var cancel = new Button { Text = "取消", Left = 280, Top = 148, Width = 82, Height = 28, DialogResult = DialogResult.Cancel, Font = UiFonts.Normal };

            Controls.AddRange(new Control[] { serverLabel, _serverCombo, qualityLabel, _qualityCombo, hintLabel, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public ServerProfile SelectedProfile => ServerProfile.All[_serverCombo.SelectedIndex];

        public string SelectedRenderQuality => RenderResolution.Options[_qualityCombo.SelectedIndex].Id;

        private static ComboBox MakeCombo(int top)
        {
            return new ComboBox
            {
                Left = FieldLeft,
                Top = top,
                Width = FieldWidth,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = UiFonts.Normal
            };
        }

        private static int IndexOf(ServerProfile profile)
        {
            for (int i = 0; i < ServerProfile.All.Count; i++)
                if (ServerProfile.All[i].Id == profile.Id) return i;
            // An unknown id selects the last entry.
            return ServerProfile.All.Count - 1;
        }

        private static int QualityIndex(string quality)
        {
            // The option that OptionFor returns is matched by reference against the list. If
            // nothing matches, the first option is selected.
            var option = RenderResolution.OptionFor(quality);
            for (int i = 0; i < RenderResolution.Options.Count; i++)
                if (ReferenceEquals(RenderResolution.Options[i], option)) return i;
            return 0;
        }
    }
}
