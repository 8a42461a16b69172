/*
 * Modal dialog that shows a translated title and prompt, preselects the initial text so typing
 * replaces it, and on Save exposes the trimmed entry through InputText with DialogResult true.
 */
using System;
using System.Windows;

namespace BrariTecRadioStudio.UI
{
    /// <summary>
    /// Modalni prozor za unos teksta.
    /// </summary>
    public partial class TextInputDialog : Window
    {
        public string InputText { get; private set; } = string.Empty;

        public TextInputDialog(string title, string prompt, string initialValue = "")
        {
            InitializeComponent();
            BrariTecStudio.Ui.OasWindow.Apply(this, true);
            Title = LanguageManager.T(title);
            PromptText.Text = LanguageManager.T(prompt);
            InputBox.Text = initialValue;
            InputBox.SelectAll();
            InputBox.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            InputText = InputBox.Text?.Trim() ?? string.Empty;
            // Blank input keeps the dialog open, with InputText already set to the empty string.
            if (string.IsNullOrWhiteSpace(InputText))
            {
                return;
            }

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Only an accepted Save sets InputText to text, so after a cancel InputText is empty.
            DialogResult = false;
            Close();
        }
    }
}
