/*
 * Window for maintaining the shared action-verb list held by GlobalActionVerbs. The grid is bound
 * to that list, and the add, delete and reset buttons change it through GlobalActionVerbs and then
 * rebind the grid. Each handler logs a start message and sends any exception to the log, so a
 * failure never leaves the window. Rejected input is reported with an information message box.
 */
using NordeRia.Library;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace NordeRia.Controls
{
	public partial class ActionVerbsAutoFormat : Window
	{
		private static readonly ILogger<ActionVerbsAutoFormat> _logger = LoggerFactory.Create(builder => builder.AddSerilog()).CreateLogger<ActionVerbsAutoFormat>();

		public ActionVerbsAutoFormat()
		{
			InitializeComponent();
			// The grid shows GlobalActionVerbs.ActionVerbs directly, and the add and delete
			// handlers reassign ItemsSource after each change so the grid picks up the updated
			// list.
			ActionVerbsDataGrid.ItemsSource = GlobalActionVerbs.ActionVerbs;
		}
		private void AddButton_Click(object sender, RoutedEventArgs e)
		{
			EventId eventId = new EventId("AddButton_Click".GetHashCode(), "AddButton_Click");
			var correlationId = Guid.NewGuid();
			try
			{
				AppLogger.Logger.Information("AddButton_Click initialized successfully.", eventId, correlationId);
				// Only null or empty text fails here; text of only spaces passes and is then
				// rejected by the pattern once trimmed.
				if (!string.IsNullOrEmpty(ActionVerbTextBox.Text.ToLower()))
				{
					// Accepts a single word of four or more word characters, so "open" passes
					// while "run" or "click here" fail.
					string pattern = @"^\b\w{4,}\b$";
					if (Regex.IsMatch(ActionVerbTextBox.Text.ToLower().Trim(), pattern))
					{
						// The comparison uses lowercased, trimmed text, so " Click " counts as a
						// duplicate of an existing "click".
						if (!GlobalActionVerbs.ActionVerbs.Any(x => x.ActionVerb.ToLower() == ActionVerbTextBox.Text.ToLower().Trim()))
						{
							GlobalActionVerbs.AddActionVerbs(ActionVerbTextBox.Text.ToLower().Trim());
							ActionVerbTextBox.Clear();
							ActionVerbsDataGrid.ItemsSource = GlobalActionVerbs.ActionVerbs;
						}
						else
							MessageBox.Show("Duplicate action verb detected. Enter a unique action name.", "Validation", MessageBoxButton.OK, MessageBoxImage.Information);
					}
					else
						MessageBox.Show("Action verb should be one word and greater than 3 character.", "Validation", MessageBoxButton.OK, MessageBoxImage.Information);
				}
				else
					MessageBox.Show("Please provide the Action verb.", "Validation", MessageBoxButton.OK, MessageBoxImage.Information);
			}
			catch (Exception ex)
			{
				AppLogger.Logger.Error(ex, "Exception caught at AddButton_Click. ", eventId, correlationId);
			}
		}
		private void DeleteButton_Click(object sender, RoutedEventArgs e)
		{
			EventId eventId = new EventId("DeleteButton_Click".GetHashCode(), "DeleteButton_Click");
			var correlationId = Guid.NewGuid();
			try
			{
				AppLogger.Logger.Information("DeleteButton_Click initialized successfully.", eventId, correlationId);
				// The row's button carries its CaptureActionVerb in Tag; a click from anything
				// without one yields null and the select-a-record message.
				var actionVerb = (sender as System.Windows.Controls.Button)?.Tag as CaptureActionVerb;
				if (actionVerb != null)
				{
					if (MessageBox.Show("Are you sure you want to delete this action verb?", "Delete Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
					{
						GlobalActionVerbs.RemoveActionVerbs(actionVerb.ActionVerb.ToLower());
						ActionVerbsDataGrid.ItemsSource = GlobalActionVerbs.ActionVerbs;
					}
				}
				else
					MessageBox.Show("Please select a record to delete.", "Delete Confirmation", MessageBoxButton.OK, MessageBoxImage.Information);
			}
			catch (Exception ex)
			{
				AppLogger.Logger.Error(ex, "Exception caught at DeleteButton_Click. ", eventId, correlationId);
			}
		}

		private void btnResetActionVerbs_Click(object sender, RoutedEventArgs e)
		{
			EventId eventId = new EventId("btnResetActionVerbs_Click".GetHashCode(), "btnResetActionVerbs_Click");
			var correlationId = Guid.NewGuid();
			try
			{
				AppLogger.Logger.Information("btnResetActionVerbs_Click initialized successfully.", eventId, correlationId);
				if (MessageBox.Show("Are you sure you want to reset the action verb?", "Reset Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
				{
					// Unlike add and delete, this handler does not rebind the grid.
					GlobalActionVerbs.ResetAllActionVerbs();
				}
			}
			catch (Exception ex)
			{
				AppLogger.Logger.Error(ex, "Exception caught at btnResetActionVerbs_Click. ", eventId, correlationId);
			}
		}
	}

	/// <summary>
	/// Item read from a delete button's Tag; only its ActionVerb text is used, lowercased, to
	/// remove the verb.
	/// </summary>
	public class CaptureActionVerb
	{
		public string ActionVerb { get; set; }
	}
}
