using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrireTo.SelmeVex.G4.Dialogs;

/// <summary>
/// RenameDlg.xaml
/// Allow only alphanumeric characters and underscore
/// </summary>
public partial class RenameDlg : Window
{
    /// <summary>
    /// Returned filename
    /// </summary>
    public string FileName { get; set; }

    //*****************************************************
    // Constructor
    //*****************************************************
    /// <summary>
    /// RenameDlg
    /// </summary>
    /// <param name="description"></param>
    /// <param name="filename"></param>
    public RenameDlg(string description, string filename = "")
    {
        InitializeComponent();
        lbDescription.Text = description;
        tbFileName.Focus();
        FileName = filename;
        tbFileName.Text = filename;
    }//eof RenameDlg

    //*****************************************************
    // ValidBtnOk
    //*****************************************************
    /// <summary>
    /// ValidBtnOk - enable Ok button
    /// </summary>
    private void ValidBtnOk()
    {
        // TextChanged can fire while InitializeComponent is still building the window, before
        // BtnOk exists.
        if (BtnOk is not null)
        {
            if (tbFileName.Text.Length > 0)
            {
                BtnOk.IsEnabled = true;
            }
            else
            {
                BtnOk.IsEnabled = false;
            }
        }
    }//eof ValidBtnOk

    //*****************************************************
    // TextBox_TextChanged
    //*****************************************************
    private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // OK stays disabled while the name is empty.
        ValidBtnOk();
    }//eof TextBox_TextChanged

    //*****************************************************
    // TextAllowed
    //*****************************************************
    /// <summary>
    /// TextAllowed
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    public static bool TextAllowed(String text)
    {
        bool ret = false;
        if (text is not null)
        {
            // This limit applies to each text input event, not to the whole name, so typing can
            // add more than 10 characters in total.
            if (text.Length <= 10)
            {
                // Blocks characters other than ASCII letters, digits and underscore; empty input
                // never matches because of the "+".
                Regex regex = new Regex("^[a-zA-Z0-9_]+$");
                ret = regex.IsMatch(text);
            }
        }
        return ret;
    }//eof TextAllowed

    //*****************************************************
    // BtnOk_Click
    //*****************************************************
    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = true;
        FileName = tbFileName.Text;
        
        // The owner is activated before Hide so that focus goes back to it.
        if (Owner != null)
        {
            Owner.Activate();    // to fix issue where Dlg.Result is null
        }
        // Hides instead of closing so the caller can still read FileName and DialogResult.
        Hide();
    }//eof BtnOk_Click

    //*****************************************************
    // tbFileName_PreviewTextInput
    //*****************************************************
    private void tbFileName_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = !TextAllowed(e.Text);
    }//eof tbFileName_PreviewTextInput

}//eof RenameDlg
