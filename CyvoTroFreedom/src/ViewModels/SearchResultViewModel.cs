/*
 * Wraps one ComponentHeader as a row in the search results, showing its tag, location unit code,
 * id and a status line. Component must be set before any of these getters is read.
 */
using CyvoTro.Freedom.Data.Models;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvoTro.Freedom.ViewModels
{
	public class SearchResultViewModel: BindableBase
	{
		private bool _isSelected;

		public string Name => Component.Tag;

		public string LUnit => Component.LocationUnit.Code;

		public Guid Id => Component.Id;

		public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

		/// <summary>
		/// Builds a comma-joined list in a fixed order: New, Leaking, Repaired, Failed M21, Failed
		/// AVO. A new component that failed AVO shows "New, Failed AVO". Null test results add
		/// nothing, and with no flags the result is empty.
		/// </summary>
		public string Status
		{
			get
			{
				var messages = new List<string>();

				if (Component.IsNew)
					messages.Add("New");

				if (Component.IsLeaking)
					messages.Add("Leaking");

				if (Component.IsRepaired)
					messages.Add("Repaired");

				if (Component.LastM21Passed != null)
				{
					if (Component.LastM21Passed == false)
						messages.Add("Failed M21");
				}

				if (Component.LastAvoPassed != null)
				{
					if (Component.LastAvoPassed == false)
						messages.Add("Failed AVO");
				}

				if (!messages.Any())
					return string.Empty;

				var statusDisplay = string.Join(", ", messages);
				return statusDisplay;
			}
		}

		public ComponentHeader Component { get; set; }

		public SearchResultViewModel()
		{ }
	}
}
