/*
 * Shows a notice built from one or more sections, each with an optional heading, body text and a
 * version card, and records whether the user accepted it. When a checkbox is required, the accept
 * button stays disabled until it is ticked. Otherwise the checkbox is hidden and accept is enabled
 * at once. Accepted and DialogResult are set together by the two buttons.
 */
using System.Collections.Generic;
using System.Windows;

namespace ZalmeLia.App;

/// <summary>
/// One titled and dated block shown by <see cref="LegalNoticeDialog"/>.
/// </summary>
/// <param name="Heading">An empty string omits the block's own heading (used when the window title already says what this block is).</param>
public sealed record LegalNoticeSection(string Heading, string Body, string VersionDescription);

public partial class LegalNoticeDialog : Window
{
    /// <summary>
    /// Wraps a single body in one section with an empty heading and no intro, so no section heading
    /// appears.
    /// </summary>
    public LegalNoticeDialog(string title, string body, string versionDescription, bool requireCheckbox = true)
        : this(title, null, new[] { new LegalNoticeSection(string.Empty, body, versionDescription) }, requireCheckbox)
    {
    }

    /// <summary>
    /// The intro is shown only if non-blank; a blank checkboxText keeps the checkbox label defined
    /// in the markup.
    /// </summary>
    public LegalNoticeDialog(
        string title,
        string? intro,
        IReadOnlyList<LegalNoticeSection> sections,
        bool requireCheckbox = true,
        string? checkboxText = null)
    {
        InitializeComponent();
        Title = title;
        TitleTextBlock.Text = title;
        if (!string.IsNullOrWhiteSpace(intro))
        {
            IntroTextBlock.Text = intro;
            IntroTextBlock.Visibility = Visibility.Visible;
        }

        BuildSections(sections);
        if (!string.IsNullOrWhiteSpace(checkboxText))
        {
            AcceptCheckBox.Content = checkboxText;
        }

        AcceptCheckBox.Visibility = requireCheckbox ? Visibility.Visible : Visibility.Collapsed;
        AcceptButton.IsEnabled = !requireCheckbox;
    }

    /// <summary>
    /// False until Accept is clicked, and stays false if the window is closed any other way.
    /// </summary>
    public bool Accepted { get; private set; }

    private void BuildSections(IReadOnlyList<LegalNoticeSection> sections)
    {
        // Headings appear only when there are two or more sections and the heading is non-blank; a
        // lone section relies on the window title.
        var showHeadings = sections.Count > 1;
        for (var index = 0; index < sections.Count; index++)
        {
            var section = sections[index];
            // The first heading gets no top margin; later ones get 16 to separate the blocks.
            if (showHeadings && !string.IsNullOrWhiteSpace(section.Heading))
            {
                SectionsPanel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = section.Heading,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, index == 0 ? 0 : 16, 0, 6)
                });
            }

            // FindResource throws if a key cannot be resolved, so the PageSubtitle, Card and
            // HintText styles must be reachable from this window.
            SectionsPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = section.Body,
                Style = (System.Windows.Style)FindResource("PageSubtitle"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            });
            // The version text sits in a padded card under each body.
            SectionsPanel.Children.Add(new System.Windows.Controls.Border
            {
                Style = (System.Windows.Style)FindResource("Card"),
                Padding = new Thickness(12),
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = section.VersionDescription,
                    Style = (System.Windows.Style)FindResource("HintText"),
                    TextWrapping = TextWrapping.Wrap
                }
            });
        }
    }

    private void AcceptCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Unchecking disables accept again, so acceptance always reflects the current tick.
        AcceptButton.IsEnabled = AcceptCheckBox.IsChecked == true;
    }

    /// <summary>
    /// Setting DialogResult closes a window opened with ShowDialog and makes that call return true.
    /// </summary>
    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        Accepted = true;
        DialogResult = true;
    }

    /// <summary>
    /// Closes with false; callers can read either Accepted or the ShowDialog return value.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Accepted = false;
        DialogResult = false;
    }
}
