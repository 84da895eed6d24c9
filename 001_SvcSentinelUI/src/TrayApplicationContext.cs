using System.Diagnostics;
using System.Reflection;
using SvcSentinel.Shared;
using SvcSentinel_UI.Forms;
using SvcSentinel_UI.Updates;
using SOLMEVIO.Tools.WinFormsKit;
using Serilog;

namespace SvcSentinel_UI;

/// <summary>Runs the SvcSentinel system tray icon and its context menu, and keeps the menu in sync with the live theme.</summary>
internal class TrayApplicationContext : ApplicationContext
{
   //
   //  Fields
   //
   private const string StartupTaskName = "SvcSentinel UI";

   private readonly NotifyIcon _trayIcon;
   private readonly CancellationTokenSource _apiCts;
   private readonly Icon _appIcon;
   /// <summary>The daily Ratchet update check + notices (shared with the Settings form's About tab).</summary>
   private readonly SvcSentinelUpdates _updates;
   /// <summary>Fires once a day, while the tray app runs, to re-check for an update.</summary>
   private readonly System.Windows.Forms.Timer _updateTimer = new () { Interval = (int)TimeSpan.FromHours(24).TotalMilliseconds };
   /// <summary>The version already announced in the tray tip, so a check at startup and the next day's
   /// check don't both tell the administrator about the same release.</summary>
   private string? _notifiedVersion;

   //
   //  Constructor
   //
   /// <summary>Creates the tray icon and context menu. <paramref name="openConfig"/> opens the configuration
   /// editor straight away.</summary>
   public TrayApplicationContext ( CancellationTokenSource apiCts, SvcSentinelUpdates updates, bool openConfig = false )
   {
      _apiCts = apiCts;
      _updates = updates;
      _appIcon = LoadAppIcon();
      EnsureStartupTask();

      ContextMenuStrip menu = new ();
      _ = menu.Items.Add ( "Edit Configurations", null, OnEditConfigurations );
      _ = menu.Items.Add ( "About SvcSentinel", null, delegate { OpenSettings ( true ); } );
      _ = menu.Items.Add ( new ToolStripSeparator () );
      _ = menu.Items.Add ( "Pause Monitoring For All Services", null, OnPauseAllServices );
      _ = menu.Items.Add ( "Resume Monitoring For All Services", null, OnResumeAllServices );
      _ = menu.Items.Add ( "Pause Monitoring For All Apps", null, OnPauseAllApps );
      _ = menu.Items.Add ( "Resume Monitoring For All Apps", null, OnResumeAllApps );
      _ = menu.Items.Add ( new ToolStripSeparator () );
      _ = menu.Items.Add ( "Exit", null, OnExit );

      _trayIcon = new NotifyIcon ()
      {
         Icon = _appIcon,
         ContextMenuStrip = menu,
         Visible = true,
         Text = "SvcSentinel",
      };
      _trayIcon.DoubleClick += OnEditConfigurations;
      _trayIcon.BalloonTipClicked += delegate { OpenSettings ( true ); };
      ThemeApplier.ApplyMenu ( menu );
      ThemeManager.Changed += OnThemeChanged;

      // Open the configuration editor once the message loop is running, and check for a new version.
      // SvcSentinel checks once on startup and then once a day while it stays running.
      EventHandler? handler = null;
      // The handler refers to itself so it can unsubscribe; that is why it is declared null first
      // and assigned here.
      handler = ( _, _ ) =>
      {
         // Unsubscribing first makes this run only once; Idle fires every time the message queue
         // empties, so without it the editor and check would repeat over and over.
         Application.Idle -= handler;
         if ( openConfig ) OnEditConfigurations ( this, EventArgs.Empty );
         _ = CheckForUpdateAsync ();
         // The timer is started only after the first check is launched, so the daily checks start
         // counting from the startup one.
         _updateTimer.Tick += async ( _, _ ) => await CheckForUpdateAsync ();
         _updateTimer.Start ();
      };
      Application.Idle += handler;
   }

   /// <summary>Re-paints the tray icon's menu when the user switches themes.</summary>
   private void OnThemeChanged ( object? sender, EventArgs e )
   {
      if ( _trayIcon.ContextMenuStrip is { IsDisposed: false } menu ) ThemeApplier.ApplyMenu ( menu );
   }

   /// <summary>Asks Ratchet (if installed) whether a newer SvcSentinel is out, then shows the balloon tip
   /// once per version. Failures to show the tip are swallowed with a log entry.</summary>
   private async Task CheckForUpdateAsync ()
   {
      await _updates.CheckAsync ();

      // Skip when no notice is due, when no check has finished, or when this version's tip was
      // already shown; a repeat check of the same release therefore stays silent.
      if ( !_updates.NewVersionDue || _updates.LastResult is not { } r || r.LatestVersionText == _notifiedVersion ) return;
      // The version is recorded before the tip is shown, so a failed tip is not retried for the
      // same version.
      _notifiedVersion = r.LatestVersionText;

      try
      {
         // The tip stays up for 10000 ms (10 seconds) and clicking it opens the About page.
         _trayIcon.ShowBalloonTip ( 10000, "SvcSentinel update", _updates.NewVersionText + " Click for details.", ToolTipIcon.Info );
      }
      catch ( Exception ex ) when ( ex is ObjectDisposedException or InvalidOperationException or System.ComponentModel.Win32Exception )
      {
         Log.Warning ( ex, "Could not show the SvcSentinel update notification" );
      }
   }

   private void OnEditConfigurations ( object? sender, EventArgs e ) => OpenSettings ( false );
   /// <summary>Opens the SvcSentinel settings, straight on the About page when <paramref name="about"/> is true.</summary>
   private void OpenSettings ( bool about )
   {
      // Only one settings window is kept; an open one is reused rather than a second being
      // created.
      ConfigEditorForm form = Application.OpenForms.OfType<ConfigEditorForm> ().FirstOrDefault ()!;
      if ( form == null )
      {
         form = new ConfigEditorForm ( _updates );
         form.Show ();
      }
      else
         form.BringToFront ();

      // This runs for a new form and a reused one alike, so either one switches to the About tab.
      if ( about ) form.ShowAboutTab ();
   }

   private void OnPauseAllServices ( object? sender, EventArgs e ) => PauseManager.PauseAllServices ();

   private void OnResumeAllServices ( object? sender, EventArgs e ) => PauseManager.ResumeAllServices ();

   private void OnPauseAllApps ( object? sender, EventArgs e ) => PauseManager.PauseAllApplications ();

   private void OnResumeAllApps ( object? sender, EventArgs e ) => PauseManager.ResumeAllApplications ();

   /// <summary>Hides the tray icon and shuts down the API before the app exits.</summary>
   private void OnExit ( object? sender, EventArgs e )
   {
      _trayIcon.Visible = false;
      // The API is cancelled before the loop ends, so it stops even though the process is shutting
      // down.
      _apiCts.Cancel ();
      Application.Exit ();
   }

   /// <summary>Releases the tray icon, update timer, theme subscription, and app icon on dispose.</summary>
   protected override void Dispose ( bool disposing )
   {
      if ( disposing )
      {
         // The handler is removed first, so a theme change during dispose cannot repaint a menu
         // that is already disposed.
         ThemeManager.Changed -= OnThemeChanged;
         _updateTimer.Dispose ();
         _trayIcon.Dispose ();
         _appIcon.Dispose ();
      }
      base.Dispose ( disposing );
   }

   /// <summary>Ensures SvcSentinel UI runs at every user sign-in (scheduled task, highest privileges).</summary>
   private static void EnsureStartupTask ()
   {
      try
      {
         string? exePath = Process.GetCurrentProcess ().MainModule?.FileName;
         if ( string.IsNullOrWhiteSpace ( exePath ) )
            return;

         ProcessStartInfo psi = new ()
         {
            FileName = "schtasks.exe",
            Arguments = $"/create /tn \"{StartupTaskName}\" /tr \"\\\"{exePath}\\\"\" /sc onlogon /rl highest /f",
            UseShellExecute = false,
            CreateNoWindow = true,
         };
         using Process? proc = Process.Start ( psi );
         // Waiting keeps the schtasks call finished before the tray icon is set up; any failure is
         // ignored.
         proc?.WaitForExit ();
      }
      catch
      {
         // Best-effort.
      }
   }

   /// <summary>Loads the SvcSentinel.png embedded resource and scales it to a 32x32 tray icon.</summary>
   private static Icon LoadAppIcon ()
   {
      try
      {
         Assembly asm = Assembly.GetExecutingAssembly ();
         using Stream? stream = asm.GetManifestResourceStream ( "SvcSentinel_UI.SvcSentinel.png" );
         if ( stream == null )
            return SystemIcons.Application;

         using Bitmap original = new ( stream );
         using Bitmap bmp = new ( original, 32, 32 );
         IntPtr hIcon = bmp.GetHicon ();
         // The clone owns a copy of the image, so the native handle can be destroyed straight
         // after without breaking the returned icon.
         Icon icon = ( Icon ) Icon.FromHandle ( hIcon ).Clone ();
         // Without DestroyIcon, the handle from GetHicon would stay allocated.
         _ = DestroyIcon ( hIcon );
         return icon;
      }
      catch
      {
         // Any load or scaling failure falls back to the stock application icon, so the tray icon
         // always has an image.
         return SystemIcons.Application;
      }
   }

   [System.Runtime.InteropServices.DllImport ( "user32.dll", SetLastError = true )]
   private static extern bool DestroyIcon ( IntPtr hIcon );
}
