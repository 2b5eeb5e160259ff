/*
 * Prompts for one category name and returns it trimmed through CategoryName when DialogResult is
 * true; a blank entry shows a warning and keeps the dialog open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace alreTia;

public partial class AddCategoryDialog : Window
{
    public string CategoryName { get; private set; } = string.Empty;

    public AddCategoryDialog()
    {
        InitializeComponent();
        // Focus and select-all run once the window has loaded, so typing at once replaces any
        // preset text.
        Loaded += (s, e) =>
        {
            TxtCategoryName.Focus();
            TxtCategoryName.SelectAll();
        };
    }

    private void OnAcceptClick(object sender, RoutedEventArgs e)
    {
        var name = TxtCategoryName.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show(this, "Por favor escribe el nombre de la categoría o rubro.", "Campo Requerido", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtCategoryName.Focus();
            return;
        }

        CategoryName = name;
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Enter and Escape reuse the button handlers, so the keyboard goes through the same validation
    /// as the mouse.
    /// </summary>
    private void OnTxtCategoryKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            OnAcceptClick(sender, e);
        }
        else if (e.Key == Key.Escape)
        {
            OnCancelClick(sender, e);
        }
    }
}
