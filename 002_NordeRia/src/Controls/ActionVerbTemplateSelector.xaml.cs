using NordeRia.Library;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;

namespace NordeRia.Controls
{
	/// <summary>
	/// Provides the DataTemplate for action verbs in captured steps
	/// </summary>
	public class ActionVerbTemplateSelector : DataTemplateSelector
	{
		/// <summary>
		/// Returns the ActionVerbTemplate resource found from the container
		/// </summary>
		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			// Every item gets this same template, and FindResource throws if no
			// "ActionVerbTemplate" is reachable from the container.
			return ((FrameworkElement)container).FindResource("ActionVerbTemplate") as DataTemplate;
		}	
	}

}
