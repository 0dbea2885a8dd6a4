/*
 * A bindable menu entry holding a title, an icon and a command; ToString and the debugger display
 * both show the Title.
 */
using System.Diagnostics;
using Prism.Commands;
using Prism.Mvvm;

namespace CyvoTro.Freedom.Models
{
    [DebuggerDisplay("Title = {Title}")]
    public class MenuItem : BindableBase
    {
        public string Title { get; set; }
        public string Icon { get; set; }
        public DelegateCommand Command { get; set; }

        public override string ToString()
        {
            return Title;
        }
    }
}
