// Stands in for Android.Content.DialogClickEventArgs (Mono.Android): which dialog button was pressed.
using System;

namespace Android.Content
{
    public class DialogClickEventArgs : EventArgs
    {
        /// <summary>Android's DialogInterface.ButtonPositive.</summary>
        internal const int ButtonPositive = -1;

        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }
}
