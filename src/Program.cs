/*
 * Checks the offline license before any window appears, then shows a progress splash while the
 * main window is built and shown, and hands both to OfflineLicense.Monitor. Any exception closes
 * the splash, shows its message and exits with code 1.
 */
using System;using System.IO;using System.Windows;using System.Windows.Controls;using System.Windows.Media;using System.Threading;using System.Threading.Tasks;using System.Net.Http;using System.Text;using System.Text.Json;using Microsoft.Win32;using System.Windows.Threading;
namespace WelraRen;
public partial class App:Application{protected override async void OnStartup(StartupEventArgs e){base.OnStartup(e);UiLanguage.Initialize(e.Args);ShutdownMode=ShutdownMode.OnExplicitShutdown;BrandSplash splash=null;
// A null license ends startup here, and Shutdown must be called explicitly because of the
// OnExplicitShutdown mode set above.
try{var license=OfflineLicense.Authorize();if(license==null){Shutdown();return;}
// Each idle-priority yield lets the splash repaint. The mode switches to OnMainWindowClose before
// the splash closes, so closing the splash does not end the app.
splash=new BrandSplash();splash.Report(15,"Carregando interface Estúdio Exemplo...");splash.Show();await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);splash.Report(40,"Preparando console, Patch e timeline...");await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);var main=new MainWindow();MainWindow=main;splash.Report(85,"Console inicializado...");await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);main.Show();splash.Report(100,"Sistema pronto • Estúdio Exemplo");await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);await Task.Delay(350);ShutdownMode=ShutdownMode.OnMainWindowClose;splash.Close();if(!main.IsVisible){Shutdown();return;}main.Activate();OfflineLicense.Monitor(main,license);}catch(Exception ex){splash?.Close();MessageBox.Show(ex.Message,"Falha na inicialização",MessageBoxButton.OK,MessageBoxImage.Error);Shutdown(1);}}
}
