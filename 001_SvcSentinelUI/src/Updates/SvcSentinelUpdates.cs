using SOLMEVIO.Tools;
using Serilog;

namespace SvcSentinel_UI.Updates;

/// <summary>Ratchet update support for SvcSentinel: checks for a newer version and handles the notice's
/// buttons and the update message settings.</summary>
internal sealed class SvcSentinelUpdates
{
   //
   //  Fields
   //
   public const string ProductGuidText = "6FBC0F95-703C-4BC5-85C7-5E530F5419A4";
   public const string Name = "SvcSentinel";

   private readonly RatchetUpdateChecker _checker;
   private bool _reminderMarked;
   private UpdateCheckResult? _beforeOff;

   /// <summary>The SvcSentinel product GUID.</summary>
   public static Guid ProductGuid { get; } = Guid.Parse ( ProductGuidText );

   /// <summary>The checker configuration for SvcSentinel.</summary>
   public static RatchetUpdateCheckerConfig Config () => new ()
   {
      ProductGuid = ProductGuid,
      AppName = Name,
   };

   /// <summary>Creates the updates object used by the tray app and the settings window, reading the
   /// installed version from this assembly's metadata.</summary>
   public static SvcSentinelUpdates ForProduct ()
   {
      // A missing assembly version becomes 0.0.0. Build is -1 when only two parts are set, so
      // Math.Max makes 1.2 into "1.2.0".
      Version version = typeof ( SvcSentinelUpdates ).Assembly.GetName ().Version ?? new Version ( 0, 0, 0 );
      string versionText = $"{version.Major}.{version.Minor}.{Math.Max ( version.Build, 0 )}";
      return new ( new RatchetUpdateChecker ( Config () ), versionText );
   }

   /// <summary>Creates the updates object around the given checker.</summary>
   public SvcSentinelUpdates ( RatchetUpdateChecker checker, string installedVersion )
   {
      _checker = checker ?? throw new ArgumentNullException ( nameof ( checker ) );
      InstalledVersion = installedVersion;
   }

   /// <summary>The SvcSentinel version running right now (e.g. "1.2.3").</summary>
   public string InstalledVersion { get; }

   /// <summary>The result of the last check, or <see langword="null"/> if none has been made yet.</summary>
   public UpdateCheckResult? LastResult { get; internal set; }

   /// <summary>Raised after <see cref="LastResult"/> changes (after a check, and after
   /// the check boxes change), so the About panel can refresh itself.</summary>
   public event Action? Changed;

   /// <summary>Runs the check (fire and forget at startup, once a day while the app stays running). Failures
   /// are logged and give <see langword="null"/>.</summary>
   public async Task<UpdateCheckResult?> CheckAsync ()
   {
      try
      {
         UpdateCheckResult result = await _checker.CheckForUpdateAsync ( InstalledVersion );
         if ( result.Status == UpdateCheckStatus.NotManaged || result.Status == UpdateCheckStatus.Failed )
            Log.Warning ( "SvcSentinel update check: {Status} {Error}", result.Status, result.Error );
         LastResult = result;
         // A new result resets the once-per-check reminder mark and drops any result saved when
         // messages were turned off.
         _reminderMarked = false;
         _beforeOff = null;
         Changed?.Invoke ();
         return result;
      }
      catch ( Exception ex )
      {
         Log.Warning ( ex, "SvcSentinel update check failed" );
         // Exceptions leave LastResult unchanged, so the last good result is still shown.
         return null;
      }
   }

   /// <summary>The check found a newer SvcSentinel.</summary>
   public bool NewVersionDue => LastResult is { } r && r.ShowUpdateNotice;

   /// <summary>The check says the Ratchet tip is due and there is a tip text to show.</summary>
   public bool RatchetTipDue => LastResult is { } r && r.ShowRatchetReminder && TipFor ( r ).Length > 0;

   /// <summary>True when the "Add to Ratchet" button should be shown.</summary>
   public bool CanAddToRatchet => RatchetTipDue && LastResult!.CanAddToRatchet;

   /// <summary>The version line of the notice, e.g. "SvcSentinel 1.2.3 is available (you have 1.2.0)."</summary>
   public string NewVersionText
      => LastResult is not { } r ? "" : $"SvcSentinel {r.LatestVersionText} is available (you have {InstalledVersion}).";

   /// <summary>The tip to show under the notice: the "Add to Ratchet" offer when possible, otherwise the
   /// reminder text Ratchet provides.</summary>
   public string RatchetTipText => LastResult is not { } r ? "" : TipFor ( r );

   private static string TipFor ( UpdateCheckResult r )
      => r.CanAddToRatchet && r.RatchetAddOffer.Length > 0 ? r.RatchetAddOffer : r.RatchetReminder;

   /// <summary>The release notes link, or <see langword="null"/> to leave the button out (only https/http
   /// links are passed on).</summary>
   public string? ReleaseNotesUrl => IsWebLink ( LastResult?.ReleaseNotesUrl ) ? LastResult.ReleaseNotesUrl : null;

   /// <summary>True for an absolute https/http Uri.</summary>
   public static bool IsWebLink ( string? url )
      => Uri.TryCreate ( url, UriKind.Absolute, out Uri? uri )
         && ( uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp );

   /// <summary>Call when the tip is actually shown: marks the Ratchet reminder as shown, once per check,
   /// while the tip is due.</summary>
   public void RatchetTipDisplayed ()
   {
      // Mark Ratchet only once for each check result, so repainting the tip does not count as
      // showing it again.
      if ( _reminderMarked || !RatchetTipDue ) return;
      _checker.MarkRatchetReminderShown ();
      _reminderMarked = true;
   }

   //
   //  Handler methods
   //
   /// <summary>"Skip this version" — hide the notice for this version only (a later version shows again).</summary>
   public void SkipThisVersion ()
   {
      if ( LastResult is not { } r ) return;
      _checker.SkipVersion ( r.LatestVersionText );
      // The local result is changed too, so the notice disappears now and not only after the next
      // check.
      Update ( r with { ShowUpdateNotice = false } );
   }

   /// <summary>"Remind me later" — mark the tip as shown and hide it (Ratchet decides when it comes back).</summary>
   public void RemindLater ()
   {
      if ( LastResult is not { } r ) return;
      _checker.MarkRatchetReminderShown ();
      Update ( r with { ShowRatchetReminder = false } );
   }

   /// <summary>Hide the Ratchet tip for good.</summary>
   public void DontShowRatchetTipAgain ()
   {
      if ( LastResult is not { } r ) return;
      _checker.DismissRatchetReminder ();
      Update ( r with { ShowRatchetReminder = false } );
   }

   /// <summary>"Close this notice" — hide the notice until the next check.</summary>
   public void CloseNewVersionNotice ()
   {
      if ( LastResult is { } r )
         Update ( r with { ShowUpdateNotice = false } );
   }

   /// <summary>Adds SvcSentinel to this computer's update checks, then dismisses the tip and the notice.</summary>
   public async Task<(bool Succeeded, string Message)> AddToRatchetAsync ()
   {
      try
      {
         AddToRatchetResult result = await _checker.AddToRatchetAsync ();
         if ( result.IsManaged )
         {
            if ( LastResult is { } r )
               Update ( r with
               {
                  ShowRatchetReminder = false,
                  RatchetState = RatchetState.Managed,
                  IsManagedByRatchet = true,
                  ShowUpdateNotice = false,
               } );
            return ( true, "Ratchet will keep SvcSentinel up to date." );
         }
         Log.Warning ( "Add SvcSentinel to Ratchet: {Status} {Error}", result.Status, result.Error );
      }
      catch ( Exception ex )
      {
         Log.Warning ( ex, "Add SvcSentinel to Ratchet failed" );
      }
      return ( false, "Couldn't add SvcSentinel to Ratchet. Open Ratchet from its tray icon and add it "
                    + "with Add Service." );
   }

   /// <summary>True while update messages are turned off.</summary>
   public bool MessagesOff => _checker.AreUpdateMessagesOff;

   /// <summary>The About panel's check boxes: update messages are turned on, or off when <paramref name="show"/>
   /// is false (for all SOLMEVIO applications when <paramref name="allSolmevioApplications"/> is set). Turning them off
   /// hides the notice and the tip; turning them on again brings back what was hidden.</summary>
   public void SetMessages ( bool show, bool allSolmevioApplications = false )
   {
      // Messages are always turned on first, so switching from "all SOLMEVIO applications" to this app
      // only clears the wider setting before it is set again.
      _checker.TurnOnUpdateMessages ();
      if ( !show )
      {
         _checker.TurnOffUpdateMessages ( allSolmevioApplications );
         // The visible result is saved only if it was not already hidden, so turning messages off
         // twice cannot overwrite the saved result with the hidden copy.
         if ( LastResult is { } now && !now.UpdateMessagesOff )
         {
            _beforeOff = now;
            LastResult = now with { ShowUpdateNotice = false, ShowRatchetReminder = false, UpdateMessagesOff = true };
         }
      }
      else if ( _beforeOff is { } restore && LastResult is { UpdateMessagesOff: true } )
         LastResult = restore;
      // Once messages are on, the saved result is not needed again.
      if ( show ) _beforeOff = null;
      Changed?.Invoke ();
   }

   private void Update ( UpdateCheckResult result )
   {
      LastResult = result;
      Changed?.Invoke ();
   }

   /// <summary>What the About panel shows under "Latest version".</summary>
   public string LatestVersionLine
   {
      get
      {
         if ( LastResult is not { } r )
            return "Not checked yet";
         // Any status not listed here, such as NotManaged or Failed, shows "Not known".
         return r.Status switch
         {
            UpdateCheckStatus.Disabled => "Not checked (update checks are turned off for this computer by an administrator)",
            UpdateCheckStatus.UpdateAvailable => $"{r.LatestVersionText} (a newer version is available)",
            UpdateCheckStatus.UpToDate => $"{r.LatestVersionText} (you have the latest version)",
            _ => "Not known",
         };
      }
   }

   /// <summary>What the About panel shows under "Ratchet".</summary>
   public string RatchetLine
   {
      get
      {
         // A null LastResult, or a state not listed here, falls to the default "Not checked yet".
         switch ( LastResult?.RatchetState )
         {
            case RatchetState.Managed: return "Keeps SvcSentinel up to date";
            case RatchetState.NotInstalled: return "Not installed on this computer";
            case RatchetState.InstalledNotManaging: return "Installed, but not keeping SvcSentinel up to date";
            case RatchetState.WorkerNotRunning: return "Set up for SvcSentinel, but the Ratchet service is not running";
            default: return "Not checked yet";
         }
      }
   }
}
