using CyvoTro.Freedom.Views.Converters;
using System;
using Xamarin.Forms;

namespace CyvoTro.Freedom.Views.Controls
{
    /// <summary>
    /// Hides Source so markup sets the picture through ImageSource.
    /// </summary>
    internal class Image : Xamarin.Forms.Image
	{
		/// <summary>
		/// Convert all source properties to the ImageSource property.
		/// </summary>
		[Obsolete("Use ImageSource instead.", true)]
		new public Xamarin.Forms.ImageSource Source
		{
			// Both accessors use the base SourceProperty, so the image shown does not change.
			get { return base.GetValue(Xamarin.Forms.Image.SourceProperty) as Xamarin.Forms.ImageSource; }
			set { base.SetValue(Xamarin.Forms.Image.SourceProperty, value); }
		}

		/// <summary>
		/// You can now use the IconImageSourceTypeConverter to specify
		/// the image source as a string
		/// </summary>
		[TypeConverter(typeof(IconImageSourceTypeConverter))]
		public ImageSource ImageSource
		{
			// Shares SourceProperty with Source; the type converter only turns a string into an
			// ImageSource before it is stored.
			get { return base.GetValue(Image.SourceProperty) as ImageSource; }
			set { base.SetValue(Image.SourceProperty, value); }
		}
	}
}
