// Stands in for Android.App.AlertDialog (Mono.Android): a dialog the host shows as text and whose button it presses (Click) or which it cancels (back).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Host;

namespace Android.App
{
    public class AlertDialog : Java.Lang.Object
    {
        private string _buttonText;
        private EventHandler<DialogClickEventArgs> _buttonHandler;

        internal AlertDialog()
        {
        }

        public string Title { get; private set; }

        public string Message { get; private set; }

        /// <summary>The texts of the dialog's buttons.</summary>
        public IReadOnlyList<string> Buttons => _buttonText == null ? Array.Empty<string>() : new[] { _buttonText };

        public bool IsShowing { get; internal set; }

        /// <summary>Whether the back key cancels the dialog.</summary>
        public bool Cancelable { get; private set; } = true;

        public void SetTitle(string title)
        {
            Title = title;
        }

        public void SetMessage(string message)
        {
            Message = message;
        }

        /// <summary>Sets the (positive) button.</summary>
        public void SetButton(string text, EventHandler<DialogClickEventArgs> handler)
        {
            _buttonText = text;
            _buttonHandler = handler;
        }

        public void Show()
        {
            AndroidDevice.ShowDialog(this);
        }

        /// <summary>Presses the button of that text, as the user does: the dialog closes, then its handler runs on the main thread.</summary>
        public void Click(string button)
        {
            if (button != _buttonText)
                throw new ArgumentException($"The dialog has no button '{button}'.", nameof(button));
            AndroidDevice.RunOnMainThread(() =>
            {
                AndroidDevice.DismissDialog(this);
                _buttonHandler?.Invoke(this, new DialogClickEventArgs(DialogClickEventArgs.ButtonPositive));
            });
        }

        public class Builder
        {
            private readonly AlertDialog _dialog = new AlertDialog();

            public Builder(Context context)
            {
            }

            public Builder SetTitle(string title)
            {
                _dialog.SetTitle(title);
                return this;
            }

            public Builder SetMessage(string message)
            {
                _dialog.SetMessage(message);
                return this;
            }

            public Builder SetCancelable(bool cancelable)
            {
                _dialog.Cancelable = cancelable;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                _dialog.SetButton(text, handler);
                return this;
            }

            public AlertDialog Create()
            {
                return _dialog;
            }

            public AlertDialog Show()
            {
                _dialog.Show();
                return _dialog;
            }
        }
    }
}
