/*
 * Checks that the cron translator turns expressions in three field layouts into readable text,
 * that it throws FormatException for expressions it cannot read, and that the schedule dialog maps
 * an expression to its controls and back. Field reads a private instance field by reflection;
 * other test classes reach it through "using static".
 */
using System.Reflection;
using SvcSentinel_UI.Forms;

namespace SvcSentinel_UI.Tests;

public sealed class CronTests
{
    /// <summary>
    /// Looks only at non-public instance fields. A missing name throws a NullReferenceException,
    /// and a wrong T throws an InvalidCastException.
    /// </summary>
    internal static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>
    /// The formats are five fields, six fields with seconds first, and seven fields with seconds
    /// and year. For example, "15 30 2 * * *" is second 15, minute 30, hour 2, which reads as
    /// 02:30:15.
    /// </summary>
    [Theory]
    [InlineData("30 7 * * *", (int)CronExpressionFormat.Standard, "Every day at 07:30")]
    [InlineData("0 3 * * 1-5", (int)CronExpressionFormat.Standard, "At 03:00, Monday through Friday")]
    [InlineData("*/15 * * * *", (int)CronExpressionFormat.Standard, "Every 15 minutes")]
    [InlineData("0 */2 * * *", (int)CronExpressionFormat.Standard, "At minute 0, every 2 hours")]
    [InlineData("0 0 1,15 * *", (int)CronExpressionFormat.Standard, "At 00:00, on days 1 and 15 of the month")]
    [InlineData("*/5 9-17 * * MON-FRI", (int)CronExpressionFormat.Standard, "Every 5 minutes, between 09:00 and 17:59, Monday through Friday")]
    [InlineData("15 30 2 * * *", (int)CronExpressionFormat.IncludeSeconds, "Every day at 02:30:15")]
    [InlineData("0 0 4,16 ? JAN,JUL SUN 2027", (int)CronExpressionFormat.IncludeSecondsAndYear, "At 04:00 and 16:00, on Sunday, in January and July, in 2027")]
    public void Translator_reads_expressions(string expression, int format, string text) =>
        Assert.Equal(text, new CronTranslator().Translate(expression, (CronExpressionFormat)format));

    /// <summary>
    /// Every row must throw FormatException rather than produce text.
    /// </summary>
    [Theory]
    [InlineData("0 3 * * *", (int)CronExpressionFormat.IncludeSeconds)]   // field count doesn't match the format
    [InlineData("60 3 * * *", (int)CronExpressionFormat.Standard)]        // minute out of range
    [InlineData("0 3 * FOO *", (int)CronExpressionFormat.Standard)]       // unknown month name
    [InlineData("0 5-3 * * *", (int)CronExpressionFormat.Standard)]       // backwards range
    [InlineData("*/0 * * * *", (int)CronExpressionFormat.Standard)]       // zero step
    public void Translator_rejects_what_it_cannot_read(string expression, int format) =>
        Assert.Throws<FormatException>(() => new CronTranslator().Translate(expression, (CronExpressionFormat)format));

    [Fact]
    public void Schedule_dialog_gives_the_chosen_expression()
    {
        // A daily expression checks the Daily option. Setting the time picker to 04:15 rebuilds it
        // as "15 4 * * *", and choosing None gives an empty expression.
        using (var dialog = new CronScheduleForm("30 7 * * *"))
        {
            Assert.True(Field<RadioButton>(dialog, "_radioDaily").Checked);
            Assert.Equal("30 7 * * *", dialog.SelectedExpression);
            Field<DateTimePicker>(dialog, "_time").Value = DateTime.Today.AddHours(4).AddMinutes(15);
            Assert.Equal("15 4 * * *", dialog.SelectedExpression);
            Field<RadioButton>(dialog, "_radioNone").Checked = true;
            Assert.Equal("", dialog.SelectedExpression);
        }
        // A seven-field expression does not fit the simple options, so the dialog opens on free
        // cron text. The preview shows the translation followed by the raw expression in
        // parentheses.
        using (var dialog = new CronScheduleForm("0 0 3 ? * MON 2027"))
        {
            Assert.True(Field<RadioButton>(dialog, "_radioCron").Checked);
            Assert.Equal("At 03:00, on Monday, in 2027   (0 0 3 ? * MON 2027)", Field<Label>(dialog, "_labelPreview").Text);
            // Extra spaces are collapsed into single separators. An hour of 24 is out of range,
            // which disables OK.
            Field<TextBox>(dialog, "_textCron").Text = " 0  4 * *  6 ";
            Assert.Equal("0 4 * * 6", dialog.SelectedExpression);
            Assert.True(Field<Button>(dialog, "_buttonOk").Enabled);
            Field<TextBox>(dialog, "_textCron").Text = "0 24 * * *";
            Assert.False(Field<Button>(dialog, "_buttonOk").Enabled);
        }
    }
}
