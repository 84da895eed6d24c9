/*
 * Edits a restart schedule as one cron string. The constructor sorts the incoming expression into
 * one of three radio choices, and every later change to a radio, the time picker or the text box
 * reruns ShowPreview. ShowPreview reads Expression, which rebuilds the string from whichever radio
 * is checked, and hands it to CronTranslator with a field format picked from its field count. The
 * label then shows either the translation or the translator's FormatException message. OK is
 * enabled only while the expression translates, or is empty with "none" checked.
 */
using System.Text.RegularExpressions;
using SOLMEVIO.Tools.WinFormsKit;
using SvcSentinel_UI.Updates;

namespace SvcSentinel_UI.Forms
{
    /// <summary>
    /// Picks a service's restart schedule: none, every day at a time, or a cron expression (5, 6
    /// or 7 fields). SelectedExpression is "" for none. The caller places the dialog.
    /// </summary>
    internal class CronScheduleForm : Form
    {
        /// <summary>
        /// Group 1 is the minute and group 2 the hour of a daily expression such as "30 7 * * *".
        /// The pattern limits each to two digits but not to a valid clock value, so the constructor
        /// checks the ranges itself.
        /// </summary>
        private static readonly Regex DailyPattern = new Regex(@"^(\d{1,2}) (\d{1,2}) \* \* \*$");

        private readonly RadioButton _radioNone = new RadioButton { Text = "No scheduled restart", AutoSize = true, Location = new Point(16, 16) };
        private readonly RadioButton _radioDaily = new RadioButton { Text = "Every day at", AutoSize = true, Location = new Point(16, 48) };
        private readonly DateTimePicker _time = new DateTimePicker
        {
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "HH:mm",
            ShowUpDown = true,
            Location = new Point(160, 46),
            Size = new Size(90, 23),
        };
        private readonly RadioButton _radioCron = new RadioButton { Text = "Cron expression", AutoSize = true, Location = new Point(16, 82) };
        private readonly TextBox _textCron = new TextBox { Location = new Point(160, 80), Size = new Size(280, 23) };
        private readonly Label _labelHelp = new WrapLabel
        {
            Location = new Point(160, 108),
            Size = new Size(280, 30),
            Text = "minute hour day month weekday; with 6 fields seconds come first, with 7 a year follows.",
        };
        private readonly Label _labelPreview = new WrapLabel { Location = new Point(16, 156), Size = new Size(424, 40) };
        private readonly Button _buttonOk = new Button { Text = "OK", Size = new Size(90, 28), Location = new Point(254, 214), DialogResult = DialogResult.OK };
        private readonly Button _buttonCancel = new Button { Text = "Cancel", Size = new Size(90, 28), Location = new Point(350, 214), DialogResult = DialogResult.Cancel };

        /// <summary>The chosen cron expression, or "" for no scheduled restart.</summary>
        public string SelectedExpression => Expression;

        public CronScheduleForm(string currentCron)
        {
            ScreenFit.Init(this);
            Text = "Restart Schedule";
            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(456, 256);
            Controls.AddRange(new Control[] { _radioNone, _radioDaily, _time, _radioCron, _textCron, _labelHelp, _labelPreview, _buttonOk, _buttonCancel });
            AcceptButton = _buttonOk;
            CancelButton = _buttonCancel;
            ThemeApplier.SetRole(_labelHelp, TextRole.Muted);

            // A daily expression opens on the time picker; anything else non-empty as cron text.
            string current = (currentCron ?? string.Empty).Trim();
            // int.Parse on the groups below can't fail, because the pattern captures only digits.
            Match daily = DailyPattern.Match(current);
            // The picker starts at 03:00, so the daily choice has a time even when the schedule
            // opens as none or as cron text.
            _time.Value = DateTime.Today.AddHours(3);
            if (current.Length == 0)
                _radioNone.Checked = true;
            else if (daily.Success && int.Parse(daily.Groups[2].Value) < 24 && int.Parse(daily.Groups[1].Value) < 60)
            {
                // Reached only when both captures are in range. "75 7 * * *" fails minute < 60 and
                // opens as cron text, where the translator reports the bad minute.
                _radioDaily.Checked = true;
                _time.Value = DateTime.Today.AddHours(int.Parse(daily.Groups[2].Value)).AddMinutes(int.Parse(daily.Groups[1].Value));
            }
            else
            {
                _radioCron.Checked = true;
                _textCron.Text = current;
            }

            // The handlers are attached only after the initial state is set. Otherwise the
            // _time.Value assignments above would fire ValueChanged, check the daily radio and
            // override a none or cron start.
            _radioNone.CheckedChanged += (_, _) => ShowPreview();
            _radioDaily.CheckedChanged += (_, _) => ShowPreview();
            _radioCron.CheckedChanged += (_, _) => ShowPreview();
            // Changing the time or typing cron text selects the matching radio, so the preview
            // follows the control being edited.
            _time.ValueChanged += (_, _) => { _radioDaily.Checked = true; ShowPreview(); };
            _textCron.TextChanged += (_, _) => { _radioCron.Checked = true; ShowPreview(); };
            ShowPreview();
            ThemeManager.Attach(this);
        }

        /// <summary>The expression the current choice stands for.</summary>
        private string Expression =>
            _radioDaily.Checked ? $"{_time.Value.Minute} {_time.Value.Hour} * * *"
            : _radioCron.Checked ? string.Join(" ", _textCron.Text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            : string.Empty;

        /// <summary>Shows the readable schedule; OK stays disabled while the expression can't be read.</summary>
        private void ShowPreview()
        {
            // Expression collapses runs of spaces in the cron text, so "0  30 7 * * *" becomes "0
            // 30 7 * * *" and the Split below counts six fields. Text of only spaces collapses to
            // "" and takes the empty branch.
            string expression = Expression;
            if (expression.Length == 0)
            {
                _labelPreview.Text = _radioCron.Checked ? "Enter a cron expression." : "The service is not restarted on a schedule.";
                // An empty cron box blocks OK, while an empty expression under "none" is a valid
                // answer.
                _buttonOk.Enabled = !_radioCron.Checked;
                ThemeApplier.SetRole(_labelPreview, TextRole.Secondary);
                return;
            }
            try
            {
                // Any count other than 5 or 6 is sent as the seven-field format. A four-field text
                // therefore reaches Translate and fails its count check with "...has 7 fields, not
                // 4."
                CronExpressionFormat format = expression.Split(' ').Length switch
                {
                    5 => CronExpressionFormat.Standard,
                    6 => CronExpressionFormat.IncludeSeconds,
                    _ => CronExpressionFormat.IncludeSecondsAndYear,
                };
                _labelPreview.Text = new CronTranslator().Translate(expression, format) + "   (" + expression + ")";
                _buttonOk.Enabled = true;
                ThemeApplier.SetRole(_labelPreview, TextRole.Success);
            }
            catch (FormatException ex)
            {
                // The translator's message becomes the preview, e.g. "hour 24 is outside 0-23.",
                // shown in the error colour while OK stays off.
                _labelPreview.Text = ex.Message;
                _buttonOk.Enabled = false;
                ThemeApplier.SetRole(_labelPreview, TextRole.Error);
            }
        }
    }
}
