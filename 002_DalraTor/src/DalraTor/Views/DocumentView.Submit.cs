/*
 * Asks the reader to confirm a form submission in a dialog that shows the destination, a summary
 * of the data and an optional raw preview, then delivers the data. A mailto target is not sent
 * directly: the data is saved through SaveSubmitDataAsync and the target URI is launched for the
 * mail program. Any other target is posted with SubmitHttp, and the response status decides
 * between a success and a failure result. Each outcome is reported with Message and returned as an
 * XfaSubmitResult, or as Declined when the reader cancels.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Xfa.Runtime;
using DalraTor.Services;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace DalraTor.Views;

public sealed partial class DocumentView : UserControl, IXfaHost
{
    /// <summary>
    /// Asks the reader before a form sends its data anywhere, then sends it: over HTTP,
    /// or for a mailto target by saving the data file and opening the mail program.
    /// </summary>
    public async Task<XfaSubmitResult> SubmitAsync(XfaSubmitRequest request)
    {
        bool isMailTo = request.IsMailTo;
        string destination;
        if (!isMailTo)
        {
            destination = request.Target;
        }
        else
        {
            string target = request.Target;
            destination = target.Substring(7, target.Length - 7).Split('?', StringSplitOptions.None)[0];
        }

        var content = new StackPanel { Spacing = 10, MinWidth = 420 };
        content.Children.Add(new TextBlock
        {
            Text = isMailTo
                ? "This form wants to email its data. The data file is saved first, and your mail program opens with the address filled in — attach the file and send it yourself."
                : "This form wants to send the answers you have filled in to another organisation over the internet.",
            TextWrapping = TextWrapping.Wrap
        });

        var details = new StackPanel { Spacing = 2 };
        details.Children.Add(Row(isMailTo ? "To" : "Sends to", destination));
        // For example, 1 filled field of a form with a null FormName reads "1 filled field of this
        // form", followed by the upper-cased format name and the body size from FormatSize.
        details.Children.Add(Row("Contains",
            $"{request.FilledFieldCount} filled field{(request.FilledFieldCount == 1 ? "" : "s")} of {request.FormName ?? "this form"}, as {request.Format.ToString().ToUpperInvariant()} ({FormatSize(request.Body.Length)})"));
        content.Children.Add(new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 245, 245, 245)),
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(4),
            Child = details
        });

        if (!isMailTo && !request.Target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            content.Children.Add(new TextBlock
            {
                Text = "This address is not secure (it does not start with https), so the data would travel unencrypted.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = Gap,
                Foreground = new SolidColorBrush(Colors.DarkRed)
            });
        }

        var showPreview = new HyperlinkButton
        {
            Content = "Show what would be sent",
            Padding = new Thickness(0),
            FontSize = Gap
        };
        var preview = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 200,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11,
            Visibility = Visibility.Collapsed
        };
        // The preview text is built up front while the box stays collapsed, so the link only
        // switches its visibility and never rebuilds the text.
        preview.Text = Preview(request.BodyAsText);
        showPreview.Click += (_, _) =>
            preview.Visibility = preview.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        content.Children.Add(showPreview);
        content.Children.Add(preview);

        // Close is the default button, so pressing Enter cancels instead of sending.
        var dialog = new ContentDialog
        {
            Title = "Send this form?",
            Content = new ScrollViewer { Content = content, MaxHeight = 520 },
            PrimaryButtonText = isMailTo ? "Save and open email" : "Send",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        // Any result other than Primary returns Declined before any data is saved or sent.
        if (await AppDialogs.ShowQueuedAsync(dialog) != ContentDialogResult.Primary)
            return XfaSubmitResult.Declined;

        if (isMailTo)
        {
            string? savedPath = await SaveSubmitDataAsync(request);
            // A null path from the save step is treated as the reader declining, so the mail
            // program is not opened.
            if (savedPath == null)
                return XfaSubmitResult.Declined;
            // A failed launch is ignored because the data file is already saved, and the reader is
            // still told its path.
            try
            {
                await Launcher.LaunchUriAsync(new Uri(request.Target));
            }
            catch
            {
            }
            await Message("Data saved", "The data was saved to:\n" + savedPath + "\n\nAttach it to the email that just opened.");
            return new XfaSubmitResult(true, savedPath, null);
        }

        try
        {
            // The body bytes are sent unchanged. A malformed ContentType makes Parse throw, and
            // that lands in the catch below like a network error.
            using var body = new ByteArrayContent(request.Body);
            body.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);
            using HttpResponseMessage response = await SubmitHttp.PostAsync(request.Target, body);
            // The reply is read before the status check so that it can be returned for both
            // accepted and rejected submissions.
            string reply = await response.Content.ReadAsStringAsync();
            Log.Info($"Form submitted to {request.Target}: {(int)response.StatusCode}");
            if (!response.IsSuccessStatusCode)
            {
                await Message("Not accepted",
                    $"The other end answered {(int)response.StatusCode} {response.ReasonPhrase}.\n\nNothing was lost — your answers are still here, and you can try again or save the form.");
                // The reply is kept in the result, and the error text is the numeric status
                // followed by the reason phrase.
                return new XfaSubmitResult(false, reply, $"{(int)response.StatusCode} {response.ReasonPhrase}");
            }
            await Message("Sent", "The form was sent successfully.");
            return new XfaSubmitResult(true, reply, null);
        }
        catch (Exception ex)
        {
            // On an exception there is no reply, so the result carries null and only the exception
            // message.
            Log.Warn("Form submit failed: " + ex.Message);
            await Message("Could not send", "The form could not be sent: " + ex.Message + "\n\nYour answers are still here. Save the form and try again later.");
            return new XfaSubmitResult(false, null, ex.Message);
        }
    }
}
