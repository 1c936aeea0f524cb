/*
 * Builds a fixed-width modal prompt with a text box, OK and Cancel; only the OK handler copies the
 * box text into value and sets DialogResult true, so value stays empty after Cancel, Esc or
 * closing.
 */
using System.Windows;
using System.Windows.Controls;
namespace WelraRen;

/// <summary>
/// Modal one-line prompt. ShowDialog() is true on OK, and value then holds the text.
/// </summary>
internal sealed class TextInputDialog:Window
{
    public string value="";
    public TextInputDialog(string title,string prompt,string initial)
    {
        Title=title;Width=320;SizeToContent=SizeToContent.Height;ResizeMode=ResizeMode.NoResize;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        var box=new TextBox{Text=initial,Margin=new Thickness(8)};var ok=new Button{Content="OK",IsDefault=true,Margin=new Thickness(8)};
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        ok.Click+=(_,_)=>{value=box.Text;DialogResult=true;};
        var panel=new StackPanel();panel.Children.Add(new TextBlock{Text=prompt,Margin=new Thickness(8)});panel.Children.Add(box);panel.Children.Add(ok);panel.Children.Add(new Button{Content="Cancelar",IsCancel=true,Margin=new Thickness(8)});
        Content=panel;Loaded+=(_,_)=>{box.Focus();box.SelectAll();};
    }
}
