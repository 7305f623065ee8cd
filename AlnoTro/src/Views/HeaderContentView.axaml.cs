/*
 * Code-behind for an Avalonia user control; its constructor only calls InitializeComponent to
 * build the control's content.
 */
using Avalonia.Controls;
using System.CodeDom.Compiler;
using Avalonia.Input;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;

namespace AlnoTro.Views
{
	/// <summary>
	/// Interação lógica para HeaderContentView.xaml
	/// </summary>
	public partial class HeaderContentView : UserControl
	{
		public HeaderContentView()
		{
			// Loads the paired markup and creates the child controls, so code that reaches named
			// children must run after this call.
			this.InitializeComponent();
		}
	}
}
