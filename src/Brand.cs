using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Quamera;

/// <summary>Шрифт и размеры надписи «Quamera» на приветственном экране.</summary>
public static class Brand
{
    /// <summary>The Wordmark TextBlock sets no font, so it draws in the default one.</summary>
    public static FontFamily WordmarkFont => SystemFonts.MessageFontFamily;

    /// <summary>The width of "Quamera" at SemiBold, as the Wordmark draws it.</summary>
    public static double WordmarkWidth(double fontSize) => new FormattedText(
        "Quamera", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
        new Typeface(WordmarkFont, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
        fontSize, Brushes.White, 1).WidthIncludingTrailingWhitespace;
}
