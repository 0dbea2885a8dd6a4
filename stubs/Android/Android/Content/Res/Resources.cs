// Stands in for Android.Content.Res.Resources (Mono.Android): resolves the app's Resource.String ids to the texts in its Resources/values/*.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        internal static readonly Resources Instance = new Resources();

        private Resources()
        {
        }

        /// <summary>
        /// The text of string resource <paramref name="id"/>: its name is the constant of that value
        /// in a loaded app's generated class (assembly name + ".Resource+String"), its text the
        /// &lt;string&gt; of that name in Resources/values/*.xml beside the program.
        /// </summary>
        public string GetString(int id)
        {
            var name = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.IsDynamic ? null : a.GetType(a.GetName().Name + ".Resource+String"))
                .Where(t => t != null)
                .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(f => f.IsLiteral && Equals(f.GetRawConstantValue(), id))?.Name;
            var folder = Path.Combine(AppContext.BaseDirectory, "Resources", "values");
            var text = name == null || !Directory.Exists(folder)
                ? null
                : Directory.GetFiles(folder, "*.xml")
                    .SelectMany(file => XDocument.Load(file).Root.Elements("string"))
                    .FirstOrDefault(e => (string)e.Attribute("name") == name)?.Value;
            return text ?? throw new KeyNotFoundException($"String resource ID #0x{id:x}");
        }
    }
}
