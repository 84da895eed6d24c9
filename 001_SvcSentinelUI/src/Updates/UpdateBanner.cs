using System.Diagnostics;
using SOLMEVIO.Tools.WinFormsKit;
using Serilog;

namespace SvcSentinel_UI.Updates;

/// <summary>The strip at the top of the settings window: the new-version notice and, under it, the Ratchet
/// tip. Each button drives one of <see cref="SvcSentinelUpdates"/>' actions; the strip hides itself when
/// neither is due.</summary>
internal sealed class UpdateBanner : Panel
{
   //
   //  Fields
   //
   private readonly SvcSentinelUpdates _updates;
   private readonly TableLayoutPanel _noticeRow = Row ();
   private readonly TableLayoutPanel _tipRow = Row ();
   private readonly WrapLabel _noticeText = Message ();
   private readonly WrapLabel _tipText = Message ();
   private readonly Button _releaseNotes = Action ( "Release notes" );
   private readonly Button _skip = Action ( "Skip this version" );
   private readonly Button _messagesOff = Action ( "Don't show again" );
   private readonly Button _close = Action ( "Close" );
   private readonly Button _addToRatchet = Action ( "Add to Ratchet" );
   private readonly Button _remindLater = Action ( "Remind me later" );
   private readonly Button _tipOff = Action ( "Don't remind me again" );

   //
   //  Constructor
   //
   /// <summary>Builds the strip; <see cref="RefreshNotices"/> fills it from the updates state.</summary>
   public UpdateBanner ( SvcSentinelUpdates updates )
   {
      _updates = updates;
      Dock = DockStyle.Top;
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;
      Padding = new Padding ( 8, 4, 8, 4 );
      Visible = false;

      ThemeApplier.SetRole ( _noticeText, TextRole.Notice );
      AddRow ( _noticeRow, _noticeText, _releaseNotes, _skip, _messagesOff, _close );
      AddRow ( _tipRow, _tipText, _addToRatchet, _remindLater, _tipOff );
      // Docked Top in reverse order of adding: the notice stays above the tip.
      Controls.Add ( _tipRow );
      Controls.Add ( _noticeRow );

      _releaseNotes.Click += ( _, _ ) => OpenReleaseNotes ();
      _skip.Click += ( _, _ ) => _updates.SkipThisVersion ();
      _messagesOff.Click += ( _, _ ) => _updates.SetMessages ( show: false );
      _close.Click += ( _, _ ) => _updates.CloseNewVersionNotice ();
      _addToRatchet.Click += async ( _, _ ) => await AddToRatchetAsync ();
      _remindLater.Click += ( _, _ ) => _updates.RemindLater ();
      _tipOff.Click += ( _, _ ) => _updates.DontShowRatchetTipAgain ();
   }

   //
   //  Methods
   //
   /// <summary>Shows what is due now: the notice, the tip, both or nothing. Marks the tip as shown.</summary>
   public void RefreshNotices ()
   {
      bool notice = _updates.NewVersionDue;
      bool tip = _updates.RatchetTipDue;

      _noticeText.Text = _updates.NewVersionText;
      _releaseNotes.Visible = _updates.ReleaseNotesUrl is not null;
      _noticeRow.Visible = notice;

      _tipText.Text = _updates.RatchetTipText;
      _addToRatchet.Visible = _updates.CanAddToRatchet;
      _tipRow.Visible = tip;

      Visible = notice || tip;
      if ( tip ) _updates.RatchetTipDisplayed ();
   }

   private void OpenReleaseNotes ()
   {
      if ( _updates.ReleaseNotesUrl is not { } url ) return;
      try
      {
         _ = Process.Start ( new ProcessStartInfo ( url ) { UseShellExecute = true } );
      }
      catch ( Exception ex )
      {
         Log.Warning ( ex, "Could not open the SvcSentinel release notes {Url}", url );
      }
   }

   /// <summary>The button stays disabled while Ratchet is asked; the outcome is told in a message box.</summary>
   private async Task AddToRatchetAsync ()
   {
      _addToRatchet.Enabled = false;
      try
      {
         (bool succeeded, string message) = await _updates.AddToRatchetAsync ();
         _ = MessageBox.Show ( FindForm (), message, "Ratchet", MessageBoxButtons.OK,
            succeeded ? MessageBoxIcon.Information : MessageBoxIcon.Warning );
      }
      finally
      {
         _addToRatchet.Enabled = true;
      }
   }

   private static TableLayoutPanel Row () => new ()
   {
      Dock = DockStyle.Top,
      AutoSize = true,
      AutoSizeMode = AutoSizeMode.GrowAndShrink,
      ColumnCount = 2,
      RowCount = 1,
      Margin = Padding.Empty,
   };

   private static WrapLabel Message () => new ()
   {
      Anchor = AnchorStyles.Left | AnchorStyles.Right,
      Margin = new Padding ( 0, 6, 8, 3 ),
   };

   private static Button Action ( string text ) => new ()
   {
      Text = text,
      AutoSize = true,
      Margin = new Padding ( 4, 2, 0, 2 ),
   };

   /// <summary>The text takes the width the buttons leave; the buttons sit on the right.</summary>
   private static void AddRow ( TableLayoutPanel row, WrapLabel text, params Button[] buttons )
   {
      _ = row.ColumnStyles.Add ( new ColumnStyle ( SizeType.Percent, 100 ) );
      _ = row.ColumnStyles.Add ( new ColumnStyle ( SizeType.AutoSize ) );
      FlowLayoutPanel actions = new ()
      {
         AutoSize = true,
         AutoSizeMode = AutoSizeMode.GrowAndShrink,
         WrapContents = false,
         Anchor = AnchorStyles.Right,
         Margin = Padding.Empty,
      };
      actions.Controls.AddRange ( buttons );
      row.Controls.Add ( text, 0, 0 );
      row.Controls.Add ( actions, 1, 0 );
   }
}
