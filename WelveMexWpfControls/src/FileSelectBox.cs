/*
 * A templated control that pairs a text box showing a file path with a select button. The FilePath
 * binding is attached to the text box's Text whenever it is assigned or the template is applied. A
 * click hands the text box's current Text to FileSelectCommand as its parameter.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace WelveMex.Wpf.Controls
{
    /// <summary>
    /// The template must use these part names, because OnApplyTemplate looks the parts up by the
    /// matching field names.
    /// </summary>
    [TemplatePart( Name = "PART_FilePath", Type = typeof(TextBox) )]
    [TemplatePart( Name = "PART_SelectFile", Type = typeof(Button) )]
    public class FileSelectBox : Control
    {
        public static readonly DependencyProperty FileSelectCommandProperty;

        static FileSelectBox()
        {
            FileSelectCommandProperty = DependencyProperty.Register( "FileSelectCommand", typeof(ICommand), typeof(FileSelectBox), new FrameworkPropertyMetadata( null ) );
            DefaultStyleKeyProperty.OverrideMetadata( typeof(FileSelectBox), new FrameworkPropertyMetadata(typeof(FileSelectBox)) );
        }

        private TextBox PART_FilePath;
        private Button PART_SelectFile;

        /// <summary>
        /// Kept as a plain binding object, not a dependency property, so it is set on the
        /// template's TextBox instead of on this control.
        /// </summary>
        private BindingBase _filePath;
        public BindingBase FilePath
        {
            get => _filePath;
            set
            {
                // Reference comparison: assigning the same binding object again does not apply it
                // again.
                if (_filePath != value)
                {
                    _filePath = value;
                    ApplyBinding();
                }
            }
        }

        public ICommand FileSelectCommand
        {
            get => (ICommand)GetValue( FileSelectCommandProperty );
            set => SetValue( FileSelectCommandProperty, value );
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Unhooking the old button first keeps a newly applied template from leaving a handler
            // on a button that is no longer shown.
            if (PART_SelectFile != null) PART_SelectFile.Click -= OnFileSelectClick;

            PART_FilePath = GetTemplateChild( nameof(PART_FilePath) ) as TextBox;
            PART_SelectFile = GetTemplateChild( nameof(PART_SelectFile) ) as Button;

            if (PART_SelectFile != null) PART_SelectFile.Click += OnFileSelectClick;

            if (PART_FilePath != null) ApplyBinding();
        }

        private void OnFileSelectClick( object sender, RoutedEventArgs e )
        {
            var path = PART_FilePath.GetValue( TextBox.TextProperty );
            // Without a command the click throws NotSupportedException. With one, the same path
            // value is passed to CanExecute and then to Execute.
            if (FileSelectCommand != null)
            {
                if (FileSelectCommand.CanExecute( path )) FileSelectCommand.Execute( path );
                return;
            }
            else throw new NotSupportedException();
        }

        private void ApplyBinding()
        {
            if (PART_FilePath != null)
            {
                BindingOperations.SetBinding( PART_FilePath, TextBox.TextProperty, _filePath );
            }
        }
    }
}
