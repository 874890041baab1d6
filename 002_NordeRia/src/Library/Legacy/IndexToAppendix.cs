/*
 * Turns 1-based column numbers into spreadsheet-style letter names, and defines flow-document
 * inline elements: a container holding a bold, underlined Calibri text block whose Text passes
 * straight through to that block, and a Run subclass whose registered string property is copied
 * into the Run's own Text. The remaining classes are plain property bags describing a workflow,
 * its steps, functions, notes, attachments and access list, with no behaviour of their own.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Controls;
using System.ComponentModel;

namespace NordeRia.Library.Legacy;

public class IndexToAppendix
{
  /// <summary>
  /// Works in bijective base 26 with no zero digit, peeling off the lowest letter each pass.
  /// Example 28: modulo 27%26=1 gives 'B', dividend (28-1)/26=1; then modulo 0 gives 'A', dividend
  /// 0, result "AB". Input 26 gives modulo 25, 'Z', dividend 0, so "Z". Zero or negative input
  /// returns an empty string.
  /// </summary>
  public static string GetColNameFromIndex(int columnNumber)
  {
    int dividend = columnNumber;
    string columnName = String.Empty;
    int modulo;

    while (dividend > 0)
    {
      modulo = (dividend - 1) % 26;
      // 65 is the code of 'A'. The letter is prepended because the least significant one is
      // produced first.
      columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
      dividend = (dividend - modulo) / 26;
    }

    return columnName;
  }
}

public class ReferenceContainer : InlineUIContainer, INotifyPropertyChanged
{
  public TextBlock TextBlock
  {
    get { return _TextBlock; }
    set { }
  }

  /// <summary>
  /// Reads come from the inner TextBlock, so they reflect its current text rather than the stored
  /// field.
  /// </summary>
  public string Text
  {
    get
    {
      return _TextBlock.Text;
    }
    set
    {
      _Text = value;
      _TextBlock.Text = _Text;
    }
  }

  /// <summary>
  /// The text block becomes the container's Child, which is what gets rendered inline.
  /// </summary>
  public ReferenceContainer()
  {
    _TextBlock = new TextBlock();
    _TextBlock.SetValue( TextBlock.FontWeightProperty, FontWeights.Bold );
    _TextBlock.SetValue( TextBlock.FontStyleProperty, FontStyles.Normal );
    _TextBlock.SetValue(
      TextBlock.FontFamilyProperty,
      new FontFamily( "Calibri" ) );
    _TextBlock.SetValue(
      TextBlock.TextDecorationsProperty,
      System.Windows.TextDecorations.Underline );
    this.Child = _TextBlock;
  }

  private void OnPropertyChanged( string PropertyName )
  {
    if ( ( PropertyChanged ) != null )
    {
      PropertyChanged( this,
        new PropertyChangedEventArgs( PropertyName ) );
    }
  }
  #region Private Member Variables

  private TextBlock _TextBlock = null;
  private string _Text = null;

  #endregion

  #region INotifyPropertyChanged Members
  public event PropertyChangedEventHandler? PropertyChanged;

  #endregion
}

public class ReferenceRun : Run
{
  /// <summary>
  /// The change callback copies each new value into the inherited Run.Text.
  /// </summary>
  public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
    "TextProperty",
    typeof( string ),
    typeof( ReferenceRun ),
    new PropertyMetadata( TextPropertyChanged ) );

  private static void TextPropertyChanged(
    DependencyObject sender,
    DependencyPropertyChangedEventArgs e )
  {

    // The exact type match means subclasses of ReferenceRun are not updated. A null new value sets
    // Text to null.
    if ( sender.GetType().Equals( typeof( ReferenceRun ) ) )
    {
      ( (ReferenceRun)sender ).Text = ( e.NewValue)?.ToString();
    }
  }
}

public class SerializedFunction
{
  public string Name { get; set; }
  public List<WorkflowStep> WorkflowSteps { get; set; }
  public bool Secured { get; set; }
  public string SecuredBy { get; set; }
  public List<string> AllowedUsers { get; set; }
}

public class SerializedWorkflow
{
  public string Name { get; set; }
  public string FileName { get; set; }
  public string Description { get; set; }
  public string Volume { get; set; }
  public string VolumeLimit { get; set; }
  public DateTime LastUpdate { get; set; }
  public List<WorkflowStep> WorkflowSteps { get; set; }
  public List<Appendix> Appendices { get; set; }
  public List<SerializedFunction> Functions { get; set; }
  /// <summary>
  /// Each pair groups a list of step changes under one timestamp.
  /// </summary>
  public List<SerializableKeyValuePair<DateTime, List<WorkflowStepChange>>>
    StepChanges
  { get; set; }
  public List<ImportantNote> SpecialNotes { get; set; }
  public bool Secured { get; set; }
  public string SecuredBy { get; set; }
  public List<string> AllowedUsers { get; set; }
  public List<Attachment> Attachments { get; set; }
  public DateTime lastSavedDate { get; set; }
  public int lastSavedCount { get; set; }
}
