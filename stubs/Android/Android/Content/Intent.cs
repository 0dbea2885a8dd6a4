// Stands in for Android.Content.Intent (Mono.Android): an activity or service to start, or an action for the host to answer.
using System;
using Android.OS;

namespace Android.Content
{
    public class Intent : Java.Lang.Object
    {
        public const string ActionOpenDocumentTree = "android.intent.action.OPEN_DOCUMENT_TREE";

        internal Intent()
        {
        }

        /// <summary>An intent for the activity or service class <paramref name="type"/>.</summary>
        public Intent(Context context, Type type)
        {
            Component = type;
        }

        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; }

        /// <summary>The activity or service class the intent names; null for an action.</summary>
        public Type Component { get; }

        /// <summary>Extras put on the intent; null until one is put.</summary>
        public Bundle Extras { get; private set; }

        public Net.Uri Data { get; private set; }

        public string DataString => Data?.ToString();

        public Intent PutExtra(string name, string value)
        {
            Extras ??= new Bundle();
            Extras.PutString(name, value);
            return this;
        }

        public Intent SetData(Net.Uri data)
        {
            Data = data;
            return this;
        }
    }
}
