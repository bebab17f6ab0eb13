/*
 * Builds a borderless modal dialog that lists news items, each with an optional title, a local
 * publish date and a body rendered from a small markdown subset, plus two footer links. The
 * constructor sets up the footer links first, then binds the list. Each body passes through
 * ExtractPromotionContent, then AppendAnnouncementContent for each line, then AppendInlineMarkdown
 * for each inline span. Every link shares one handler that opens its address through the shell.
 * The two buttons set DialogResult and DontShowAgain for the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using Alretix.Updater.Models;

namespace Alretix.Updater;

public partial class AnnouncementWindow : Window
{
    /// <summary>
    /// Fallback target for the action link when the caller's address is not a valid absolute URI.
    /// </summary>
    private const string ActionUrl = "https://user.game-portal.example";
    private const string OfficialGroupUrl = "https://t.me/example_group";

    /// <summary>
    /// Read by the caller after the dialog closes; it is true only when the confirm button was used
    /// with the check box ticked.
    /// </summary>
    public bool DontShowAgain { get; private set; }

    public AnnouncementWindow(
        IReadOnlyList<AnnouncementItem> announcements,
        string actionLinkText = "免费领3小时测试卡",
        string officialGroupLinkText = "官方交流群",
        string actionUrl = ActionUrl)
    {
        // Must run first, since the named elements from the XAML are null until it has loaded
        // them.
        InitializeComponent();
        ConfigurePromotionLinks(actionLinkText, officialGroupLinkText, actionUrl);
        BindAnnouncements(announcements);
    }

    private void ConfigurePromotionLinks(string actionLinkText, string officialGroupLinkText, string actionUrl)
    {
        // Null or blank texts fall back to the defaults; any other text is trimmed.
        ActionLinkText.Text = string.IsNullOrWhiteSpace(actionLinkText) ? "免费领3小时测试卡" : actionLinkText.Trim();
        OfficialGroupLinkText.Text = string.IsNullOrWhiteSpace(officialGroupLinkText) ? "官方交流群" : officialGroupLinkText.Trim();
        // A relative or malformed address such as "portal/cards" fails TryCreate, so the constant
        // is used instead; the group link is always fixed.
        ActionLink.NavigateUri = Uri.TryCreate(actionUrl, UriKind.Absolute, out var actionUri)
            ? actionUri
            : new Uri(ActionUrl);
        OfficialGroupLink.NavigateUri = new Uri(OfficialGroupUrl);
    }

    private void BindAnnouncements(IReadOnlyList<AnnouncementItem> announcements)
    {
        AnnouncementsPanel.Children.Clear();
        // With no items, the header shows the placeholder and the panel stays empty.
        if (announcements.Count == 0)
        {
            TitleBlock.Text = "新公告管理员正在紧急施工...";
            return;
        }

        // The first item's title doubles as the window header.
        TitleBlock.Text = string.IsNullOrWhiteSpace(announcements[0].Title)
            ? "新公告管理员正在紧急施工..."
            : announcements[0].Title.Trim();

        for (var index = 0; index < announcements.Count; index++)
        {
            var item = announcements[index];
            var block = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 18)
            };

            // This holds exactly when there is more than one item. A single item's title therefore
            // appears only in the header, while with three items every block, the first included,
            // gets its own title line.
            if (index > 0 || announcements.Count > 1)
            {
                block.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(item.Title) ? "公告" : item.Title.Trim(),
                    Foreground = Brushes.White,
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 4)
                });
            }

            // The timestamp is converted to local time before formatting.
            block.Children.Add(new TextBlock
            {
                Text = item.PublishedAt.ToLocalTime().ToString("yyyy年M月d日 HH:mm"),
                Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136)),
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 8)
            });

            AppendAnnouncementContent(block, ExtractPromotionContent(item.Content));
            AnnouncementsPanel.Children.Add(block);
        }
    }

    private static string ExtractPromotionContent(string content)
    {
        var value = (content ?? string.Empty).Trim();
        // Without RegexOptions.Singleline the dot stops at line breaks, so the pair matches only
        // when both markers sit on one line; when it matches, only the text between them is kept.
        var match = Regex.Match(value, @"@@UPDATER_PROMOTION_START@@(.*?)@@UPDATER_PROMOTION_END@@", RegexOptions.IgnoreCase);
        if (match.Success)
        {
            value = match.Groups[1].Value.Trim();
        }

        // Older marker names are mapped to the current ones, so later steps see one spelling.
        return value
            .Replace("@@TEST_CARD_START@@", "@@UPDATER_PROMOTION_START@@")
            .Replace("@@TEST_CARD_SECTION_START@@", "@@UPDATER_PROMOTION_START@@")
            .Replace("@@TEST_CARD_SECTION_END@@", "@@UPDATER_PROMOTION_END@@");
    }

    private void AppendAnnouncementContent(Panel host, string content)
    {
        // Markers left in the text are removed before it is split on line feeds, so none is shown.
        var lines = content
            .Replace("@@UPDATER_PROMOTION_START@@", string.Empty)
            .Replace("@@UPDATER_PROMOTION_END@@", string.Empty)
            .Split('\n');

        foreach (var rawLine in lines)
        {
            // TrimEnd also drops the carriage return left when CRLF text is split on '\n', so
            // Windows line endings render the same.
            var line = rawLine.TrimEnd();
            if (string.IsNullOrWhiteSpace(line))
            {
                // Each blank line becomes an 8-pixel spacer, so runs of blank lines add up.
                host.Children.Add(new Border { Height = 8 });
                continue;
            }

            var textBlock = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(221, 221, 221)),
                FontSize = 14,
                FontWeight = FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4)
            };

            var text = line.TrimStart();
            // The prefix needs its trailing space: "## Notes" becomes "Notes" at size 16 semibold,
            // while "##Notes" stays plain text.
            if (text.StartsWith("### "))
            {
                text = text[4..];
                textBlock.FontSize = 15;
                textBlock.FontWeight = FontWeights.SemiBold;
            }
            else if (text.StartsWith("## "))
            {
                text = text[3..];
                textBlock.FontSize = 16;
                textBlock.FontWeight = FontWeights.SemiBold;
            }
            else if (text.StartsWith("# "))
            {
                text = text[2..];
                textBlock.FontSize = 17;
                textBlock.FontWeight = FontWeights.Bold;
            }
            else if (text.StartsWith("- ") || text.StartsWith("* "))
            {
                // List items lose their marker and gain a bullet run ahead of the inline content.
                text = text[2..];
                textBlock.Inlines.Add(new Run("• "));
            }

            AppendInlineMarkdown(textBlock, text);
            host.Children.Add(textBlock);
        }
    }

    private void AppendInlineMarkdown(TextBlock textBlock, string text)
    {
        // Group 2 is the inner text of **bold**, and groups 4 and 5 are the label and address of
        // [label](url). Only http and https addresses without spaces or ')' count as links, so
        // other brackets stay literal.
        const string pattern = @"(\*\*(.+?)\*\*)|(\[(.+?)\]\((https?://[^)\s]+)\))";
        var lastIndex = 0;
        foreach (Match match in Regex.Matches(text, pattern))
        {
            if (match.Index > lastIndex)
            {
                textBlock.Inlines.Add(new Run(text[lastIndex..match.Index]));
            }

            if (match.Groups[2].Success)
            {
                textBlock.Inlines.Add(new Run(match.Groups[2].Value)
                {
                    FontWeight = FontWeights.Bold
                });
            }
            else if (match.Groups[4].Success && match.Groups[5].Success)
            {
                var hyperlink = new Hyperlink(new Run(match.Groups[4].Value))
                {
                    NavigateUri = new Uri(match.Groups[5].Value)
                };
                hyperlink.Foreground = new SolidColorBrush(Color.FromRgb(156, 140, 255));
                hyperlink.TextDecorations = null;
                // Generated links need this handler, because a Hyperlink in a plain window does
                // not open its address by itself.
                hyperlink.RequestNavigate += OnHyperlinkRequestNavigate;
                textBlock.Inlines.Add(hyperlink);
            }

            lastIndex = match.Index + match.Length;
        }

        if (lastIndex < text.Length)
        {
            textBlock.Inlines.Add(new Run(text[lastIndex..]));
        }
    }

    private void OnContinueClick(object sender, RoutedEventArgs e)
    {
        // Only the confirm path records the check box, and DialogResult true tells the ShowDialog
        // caller the dialog was accepted.
        DontShowAgain = DontShowAgainCheckBox.IsChecked == true;
        DialogResult = true;
        Close();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // Closing through the title bar button discards the check box and reports false.
        DontShowAgain = false;
        DialogResult = false;
        Close();
    }

    private void OnHyperlinkRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the URL in the default browser instead of
            // treating it as an executable.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
            // Handled is set only after a successful launch; any failure is swallowed, so the
            // dialog stays open.
            e.Handled = true;
        }
        catch
        {
            // ignore navigation errors in announcement window
        }
    }

    private void OnTitleMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // With no system title bar, the custom bar moves the window; DragMove throws unless the
        // left button is down, hence the check.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
