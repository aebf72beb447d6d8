/*
 * Builds the changelog list in code from Changelog.Entries, in their stored order. Each entry gets
 * a header made of a bold version run and a smaller date run in the secondary text colour. One
 * bulleted, wrapping line follows for each item, and a 14 px empty Border separates it from the
 * next entry.
 */
using System.Windows;
using System.Windows.Controls;

namespace Quamera.Views;

public partial class ChangelogWindow : Window
{
    public ChangelogWindow()
    {
        InitializeComponent();

        foreach (var entry in Changelog.Entries)
        {
            var header = new TextBlock { Margin = new Thickness(0, 0, 0, 6) };
            header.Inlines.Add(new System.Windows.Documents.Run("Версия " + entry.Version)
            {
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
            });
            header.Inlines.Add(new System.Windows.Documents.Run("   " + entry.Date)
            {
                FontSize = 11,
                Foreground = (System.Windows.Media.Brush)FindResource("TextSecondary"),
            });
            List.Children.Add(header);

            foreach (var item in entry.Items)
                List.Children.Add(new TextBlock
                {
                    Text = "•  " + item,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 4),
                });

            List.Children.Add(new Border { Height = 14 });
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
