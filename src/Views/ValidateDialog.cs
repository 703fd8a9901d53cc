/*
 * Shows a dialog with a temporary code and an HTML help link, and runs the ok or cancel callback
 * for the matching button. It closes itself if a ConnectionLostEvent arrives while it is open. On
 * dismissal it removes its one-off event subscription and disposes the dialog, whichever way it
 * closed.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using brateZa.Events;

namespace brateZa.Views
{
    public class ValidateDialog 
    {
        public static void Show(Activity owner, 
            brateZa.Events.EventHandler eventHandler,
            string temporaryCode,
            System.Action ok,
            System.Action cancel)
        {
            var view = owner.LayoutInflater.Inflate(Resource.Layout.ValidateCode, null);
            var dialog = new AlertDialog.Builder(owner);
            dialog.SetView(view);
            dialog.SetTitle(Resource.String.validate_name);

            var message = view.FindViewById<TextView>(Resource.Id.questionLabel);
            var faq = owner.GetString(Resource.String.faq_link);
            message.TextFormatted = Html.FromHtml(faq);
            // Without LinkMovementMethod the links from the HTML would render but not respond to
            // taps.
            message.MovementMethod = LinkMovementMethod.Instance;

            var codeView = view.FindViewById<TextView>(Resource.Id.temporaryCode);
            codeView.Text = temporaryCode;

            dialog.SetPositiveButton(Android.Resource.String.Ok, (object dlgSender, DialogClickEventArgs dlgArgs) =>
            {
                ok?.Invoke();
            });
            dialog.SetNegativeButton(Android.Resource.String.Cancel,(object dlgSender, DialogClickEventArgs dlgArgs) =>
            {
                cancel?.Invoke();
            });
            var dlg = dialog.Create();
            // Taps outside the dialog do not close it.
            dlg.SetCanceledOnTouchOutside(false);

            System.Action<IEvent> subscription = eventHandler.Subscribe((ConnectionLostEvent ev) =>
            {
                dlg.Dismiss();
            });
            // Button taps, a back-key cancel and the connection-lost Dismiss all raise
            // DismissEvent, so the subscription is dropped on every closing path.
            dlg.DismissEvent += (object sender, EventArgs args) => {
                eventHandler.UnSubscribe<ConnectionLostEvent>(subscription);
                dlg.Dispose();
            };
            dlg.Show();
        }
    }
}
