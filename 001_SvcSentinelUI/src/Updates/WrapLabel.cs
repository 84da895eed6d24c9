namespace SvcSentinel_UI.Updates;

/// <summary>A label that wraps its text to its width and grows or shrinks in height to fit it.</summary>
internal class WrapLabel : Label
{
   //
   //  Constructor
   //
   public WrapLabel ()
   {
      AutoSize = false;
   }

   //
   //  Methods
   //
   /// <summary>The height the wrapped text needs at the given width.</summary>
   public override Size GetPreferredSize ( Size proposedSize )
   {
      int width = proposedSize.Width > 0 && proposedSize.Width < int.MaxValue / 2 ? proposedSize.Width : Width;
      return new Size ( width, TextHeight ( width ) );
   }

   protected override void OnTextChanged ( EventArgs e )
   {
      base.OnTextChanged ( e );
      FitHeight ();
   }

   protected override void OnFontChanged ( EventArgs e )
   {
      base.OnFontChanged ( e );
      FitHeight ();
   }

   protected override void OnPaddingChanged ( EventArgs e )
   {
      base.OnPaddingChanged ( e );
      FitHeight ();
   }

   protected override void OnSizeChanged ( EventArgs e )
   {
      base.OnSizeChanged ( e );
      FitHeight ();
   }

   private int TextHeight ( int width )
   {
      int textWidth = Math.Max ( 1, width - Padding.Horizontal );
      Size text = TextRenderer.MeasureText ( Text.Length == 0 ? " " : Text, Font, new Size ( textWidth, int.MaxValue ),
         TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl );
      return text.Height + Padding.Vertical;
   }

   /// <summary>Only the height follows the text; the width stays with the layout (docking or anchors).</summary>
   private void FitHeight ()
   {
      int height = TextHeight ( Width );
      if ( Height != height ) Height = height;
   }
}
