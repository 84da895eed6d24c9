/*
 * Builds the About page of the settings window: a table of version facts, a theme drop-down and
 * two update-message check boxes, stacked from top to bottom by docking. The version labels come
 * from the constructor. The latest-version and Ratchet lines, the show-messages box and the theme
 * selection are read from the shared SvcSentinelUpdates object and ThemeManager in RefreshState.
 * User changes flow back the other way: the theme box calls ThemeManager.Set, and the check boxes
 * call SetMessages through Apply.
 */
using System.Runtime.InteropServices;
using SOLMEVIO.Tools;
using SOLMEVIO.Tools.WinFormsKit;

namespace SvcSentinel_UI.Updates;

/// <summary>The "About" page of the settings window: version facts, theme choice, update settings and a
/// note on update messages.</summary>
internal sealed class AboutPanel : UserControl
{
   //
   //  Fields
   //
   private readonly SvcSentinelUpdates _updates;
   private readonly Label _service = Value ();
   private readonly Label _ui = Value ();
   private readonly Label _latest = Value ();
   private readonly Label _ratchet = Value ();
   private readonly CheckBox _show = new () { Text = "Show update messages", AutoSize = true, Margin = new Padding ( 0, 3, 12, 3 ) };
   private readonly CheckBox _all = new () { Text = "for all SOLMEVIO applications", AutoSize = true, Margin = new Padding ( 0, 3, 0, 3 ) };
   private readonly ComboBox _theme = new () { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160, Margin = new Padding ( 0, 3, 0, 3 ) };
   /// <summary>
   /// Set only while RefreshState writes the controls, so the change handlers don't turn those
   /// programmatic updates into ThemeManager.Set or SetMessages calls.
   /// </summary>
   private bool _loading;

   /// <summary>
   /// The combo box items are added in this order, so a SelectedIndex is also an index into Themes;
   /// for example, index 2 maps to Dark.
   /// </summary>
   private static readonly (ThemeChoice Choice, string Label)[] Themes =
   {
      (ThemeChoice.FollowSystem, "Follow Windows"),
      (ThemeChoice.Light, "Light"),
      (ThemeChoice.Dark, "Dark"),
   };

   //
   //  Constructor
   //
   /// <summary>Builds the panel; the checkboxes and labels are filled from <see cref="RefreshState"/>.</summary>
   public AboutPanel ( SvcSentinelUpdates updates, string serviceVersion, string uiVersion )
   {
      _updates = updates;
      Dock = DockStyle.Fill;
      AutoScroll = true;
      Padding = new Padding ( 12 );

      TableLayoutPanel facts = new ()
      {
         Dock = DockStyle.Top,
         AutoSize = true,
         ColumnCount = 2,
         Margin = Padding.Empty,
      };
      // The caption column sizes to its longest caption, and the value column takes the remaining
      // width.
      facts.ColumnStyles.Add ( new ColumnStyle ( SizeType.AutoSize ) );
      facts.ColumnStyles.Add ( new ColumnStyle ( SizeType.Percent, 100 ) );

      _service.Text = serviceVersion;
      _ui.Text = uiVersion;

      AddFact ( "Service version", _service );
      AddFact ( "Settings app version", _ui );
      AddFact ( "Latest version", _latest );
      AddFact ( "Ratchet", _ratchet );

      FlowLayoutPanel themeRow = new ()
      {
         Dock = DockStyle.Top,
         AutoSize = true,
         WrapContents = false,
         Margin = Padding.Empty,
      };
      themeRow.Controls.Add ( new Label { Text = "Theme", AutoSize = true, Margin = new Padding ( 0, 6, 16, 3 ) } );
      themeRow.Controls.Add ( _theme );

      FlowLayoutPanel messagesRow = new ()
      {
         Dock = DockStyle.Top,
         AutoSize = true,
         WrapContents = true,
         Margin = Padding.Empty,
      };
      messagesRow.Controls.AddRange ( new Control[] { _show, _all } );

      Label note = new WrapLabel()
      {
         Dock = DockStyle.Top,
         Margin = new Padding ( 0, 6, 0, 0 ),
         Text =
            "When a newer version is out, a short notice appears at the top of this window (and once as a "
            + "tray notification), with a tip about Ratchet, the free SOLMEVIO update service. SvcSentinel never "
            + "downloads or installs anything itself. An administrator can turn update checks off for the whole "
            + "computer (registry policy HKLM\\SOFTWARE\\Policies\\TorvoVio\\Updates, "
            + "DisableUpdateChecks = 1).",
      };
      ThemeApplier.SetRole ( note, TextRole.Notice );

      // Controls docked to the top stack with the last one added at the top, so these are added
      // bottom-up: the "SvcSentinel" heading ends up first and the note last.
      Controls.Add ( note );
      Controls.Add ( messagesRow );
      Controls.Add ( Heading ( "Update messages" ) );
      Controls.Add ( themeRow );
      Controls.Add ( Heading ( "Appearance" ) );
      Controls.Add ( facts );
      Controls.Add ( Heading ( "SvcSentinel" ) );

      foreach ( (ThemeChoice _, string label) in Themes )
         _ = _theme.Items.Add ( label );
      _theme.SelectedIndexChanged += ( _, _ ) =>
      {
         // SelectedIndex is -1 when RefreshState found no matching choice, and that case is
         // skipped.
         if ( !_loading && _theme.SelectedIndex >= 0 )
            ThemeManager.Set ( Themes[_theme.SelectedIndex].Choice );
      };
      _show.CheckedChanged += ( _, _ ) => Apply ();
      _all.CheckedChanged += ( _, _ ) => Apply ();

      RefreshState ();

      void AddFact ( string caption, Control value )
      {
         // The post-increment gives the old count as the new row index: the first fact goes in row
         // 0 and leaves RowCount at 1.
         int row = facts.RowCount++;
         facts.RowStyles.Add ( new RowStyle ( SizeType.AutoSize ) );
         facts.Controls.Add ( new Label { Text = caption, AutoSize = true, Margin = new Padding ( 0, 6, 16, 3 ) }, 0, row );
         facts.Controls.Add ( value, 1, row );
      }
   }

   //
   //  Methods
   //
   private static Label Value () => new () { AutoSize = true, Margin = new Padding ( 0, 6, 0, 3 ) };

   private static Label Heading ( string text ) => new ()
   {
      Text = text,
      Dock = DockStyle.Top,
      AutoSize = true,
      Margin = new Padding ( 0, 8, 0, 4 ),
      Padding = new Padding ( 0, 8, 0, 4 ),
      Font = new Font ( SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont, FontStyle.Bold ),
   };

   /// <summary>Fills the fact rows and the check boxes from the current updates state (call when the
   /// window opens and after a check).</summary>
   public void RefreshState ()
   {
      _latest.Text = _updates.LatestVersionLine;
      _ratchet.Text = _updates.RatchetLine;
      // Assigning Checked and SelectedIndex raises their change events; the flag makes those
      // handlers return without writing any settings back.
      _loading = true;
      try
      {
         _show.Checked = !_updates.MessagesOff;
         // FindIndex returns -1 when the current choice isn't in Themes, which leaves the combo
         // box with no selection.
         _theme.SelectedIndex = Array.FindIndex ( Themes, t => t.Choice == ThemeManager.Choice );
      }
      finally
      {
         _loading = false;
      }
   }

   /// <summary>The check box changes, turned back into the two settings-file values.</summary>
   private void Apply ()
   {
      if ( _loading ) return;
      // Both boxes are sent on every change. SetMessages turns messages on before turning them off
      // again, so unticking "for all" while Show is unticked narrows the off setting to this app.
      _updates.SetMessages ( show: _show.Checked, allSolmevioApplications: _all.Checked );
   }
}
