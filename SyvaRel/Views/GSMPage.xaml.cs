/*
 * Drives a GSM modem terminal page. Button clicks only set request flags and disable buttons. A
 * tick queued on the main thread turns the first pending flag into one data manager call (connect,
 * disconnect or send SMS), or else asks for the GSM log, but only while this page is current.
 * ShowGSMStatus and ShowTerminalLog are public entry points that render status fields and append
 * log text. The flags are shared between the click handlers, the tick and ShowGSMStatus, which
 * leaves buttons alone while a connect or disconnect is pending.
 */
using Microsoft.Maui.Handlers;
using System;
using System.Linq;
using System.Threading.Tasks;
using static SyvaRel.Structures;

namespace SyvaRel.Views
{
   public partial class GSMPage : ContentPage
   {
       /// <summary>
       /// Set by the click handlers and cleared by the tick that consumes them. Only one is
       /// consumed per tick, checked in the order connect, disconnect, SMS.
       /// </summary>
       bool connectRequested = false;
       bool disconnectRequested = false;
       bool sendSmsRequested = false;

       /// <summary>
       /// Compared against GSM_NowMode in ShowGSMStatus. A value outside 0–4 matches no case, so
       /// the label, switch and buttons keep their previous state.
       /// </summary>
       const byte GSM_mode_OFF = 0;
       const byte GSM_mode_ON = 1;
       const byte GSM_mode_CONNECTION = 2;
       const byte GSM_mode_TCPIP = 3;
       const byte GSM_mode_WAIT = 4;

       public GSMPage()
       {

           InitializeComponent();

           Title = "GSM терминал";
           // The tick compares Shell.Current.CurrentPage against this reference, so the page must
           // be registered before any tick runs.
           AppShell.gsmPage = this;
           this.Appearing += GSMPage_Appearing;
           // Runs one tick directly at construction. Its work is queued to the main thread, so the
           // page check happens when the queued action runs, not here.
           TimerReadLogTick();
       }

       private void GSMPage_Appearing(object sender, EventArgs e)
       {
           StartTimer();
       }

       public void StartTimer()
       {
           MainThread.BeginInvokeOnMainThread(() =>
           {
               // Device.StartTimer repeats while the callback returns true. TimerReadLogTick
               // returns false, so each call arms exactly one tick 0.5 s later.
               Device.StartTimer(TimeSpan.FromSeconds(0.5), TimerReadLogTick);
           });
       }

       private bool TimerReadLogTick()
       {
           MainThread.BeginInvokeOnMainThread(() =>
           {
               // While another page is shown the tick does nothing, and any pending flag stays set
               // for a later tick.
               if (Shell.Current.CurrentPage == AppShell.gsmPage)
               {
                   // If connect and SMS are both pending, this tick connects and the SMS waits for
                   // a later tick.
                   if (connectRequested == true)
                   {
                       connectRequested = false;
                       AppShell.dataManager.GSMStartConnectToServer();
                   }
                   else if (disconnectRequested == true)
                   {
                       disconnectRequested = false;
                       AppShell.dataManager.GSMStopConnectToServer();
                   }
                   else if (sendSmsRequested == true)
                   {
                       sendSmsRequested = false;
                       // The textbox was checked for 10 digits on click, so for example 9001234567
                       // becomes +79001234567. The text is read now, at tick time.
                       AppShell.dataManager.SendSMS("+7" + SendSMStextBox.Text);
                   }
                   else
                       AppShell.dataManager.ReadLogGSM();
               }
           });
           // Returning false stops this timer after a single run.
           return false;
       }

       public void ShowGSMStatus()
       {
           MainThread.BeginInvokeOnMainThread(() =>
           {
               GSMStatus gsmStatus = AppShell.GSMStatus;
               // Sets the status text and the modem on/off switch from the current mode.
               switch (gsmStatus.GSM_NowMode)
               {
                   case GSM_mode_OFF:
                       GSM_Mode_label.Text = "Статус: GSM модем отключен";
                       GSM_state_switch.IsChecked = false;
                       break;
                   case GSM_mode_ON:
                       GSM_Mode_label.Text = "Статус: включение GSM модема ...";
                       GSM_state_switch.IsChecked = true;
                       break;
                   case GSM_mode_CONNECTION:
                       GSM_Mode_label.Text = "Статус: соединение с сервером ...";
                       GSM_state_switch.IsChecked = true;
                       break;
                   case GSM_mode_TCPIP:
                       GSM_Mode_label.Text = "Статус: передача по TCP/IP";
                       GSM_state_switch.IsChecked = true;
                       break;
                   case GSM_mode_WAIT:
                       GSM_Mode_label.Text = "Статус: режим ожидания звонка и/или смс";
                       GSM_state_switch.IsChecked = true;
                       break;
               }
               // Sets the buttons from the mode. For WAIT/OFF and CONNECTION/TCPIP it skips the
               // update while a connect or disconnect is pending, so the buttons disabled by the
               // click stay disabled. ON disables all three regardless of flags.
               switch (gsmStatus.GSM_NowMode)
               {
                   case GSM_mode_WAIT:
                   case GSM_mode_OFF:
                       if ((connectRequested == false) && 
                           (disconnectRequested == false))
                       {
                           MakeConnectionToServerButton.IsEnabled = true;
                           MakeStopConnectionToServerButton.IsEnabled = false;
                           SendSMSbutton.IsEnabled = true;
                       }
                       break;
                   case GSM_mode_ON:
                       SendSMSbutton.IsEnabled = false;
                       MakeConnectionToServerButton.IsEnabled = false;
                       MakeStopConnectionToServerButton.IsEnabled = false;
                       break;
                   case GSM_mode_CONNECTION:
                   case GSM_mode_TCPIP:
                       if ((connectRequested == false) && 
                           (disconnectRequested == false))
                       {
                           MakeConnectionToServerButton.IsEnabled = false;
                           MakeStopConnectionToServerButton.IsEnabled = true;
                           SendSMSbutton.IsEnabled = false;
                       }
                       break;
               }

               // Each indicator is checked only when its field equals exactly 1.
               if (gsmStatus.GSM_ATOK == 1)
               {
                   GSM_state_at_ok.IsChecked = true;
               }
               else
               {
                   GSM_state_at_ok.IsChecked = false;
               }
               if (gsmStatus.AT_CSMINS == 1)
               {
                   GSM_state_simcard.IsChecked = true;
               }
               else
               {
                   GSM_state_simcard.IsChecked = false;
               }
               if (gsmStatus.AT_CREG == 1)
               {
                   GSM_state_CREG.IsChecked = true;
               }
               else
               {
                   GSM_state_CREG.IsChecked = false;
               }
               if (gsmStatus.IsConnectedToServer == 1)
               {
                   GSM_state_Server_connect.IsChecked = true;
               }
               else
               {
                   GSM_state_Server_connect.IsChecked = false;
               }
               // Zero means "not determined" for voltage, signal and balance. The balance is
               // rounded to two decimals, for example 123.456 shows as 123.46.
               if (gsmStatus.AT_CBC == 0)
               {
                   GSM_cbc_lab.Text = "Напряжение GSM модема: не определено";
               }
               else
               {
                   GSM_cbc_lab.Text = "Напряжение GSM модема: " + gsmStatus.AT_CBC + " %";
               }
               if (gsmStatus.AT_CSQ == 0)
               {
                   GSM_csq_lab.Text = "Уровень сигнала: не определен";
               }
               else
               {
                   GSM_csq_lab.Text = "Уровень сигнала: " + gsmStatus.AT_CSQ + " %";
               }
               if (gsmStatus.AT_BALANCE == 0)
               {
                   GSM_balance_lab.Text = "Баланс: не определен";
               }
               else
               {
                   GSM_balance_lab.Text = "Баланс: " + Math.Round(gsmStatus.AT_BALANCE, 2) + " руб";
               }
           });
       }

       public void ShowTerminalLog(string LogText)
       {
           MainThread.BeginInvokeOnMainThread(async () =>
           {
               Terminal_text.Text += LogText;
               // On Android it scrolls to a y offset equal to the label height. Elsewhere it waits
               // 10 ms, then scrolls so the end of the label is visible.
               if (Device.RuntimePlatform == Device.Android)
               {
                   await Terminal_scrollView.ScrollToAsync(0, Terminal_text.Height, true);
               }
               else
               {
                   await Task.Delay(10);
                   await Terminal_scrollView.ScrollToAsync(Terminal_text, ScrollToPosition.End, true);
               }
           });
       }

       async private void SendSMSbutton_Clicked(object sender, EventArgs e)
       {
           // A null text counts as empty, length 0, and fails the check. The length check runs
           // first, so the digit check below never sees null.
           if ((SendSMStextBox.Text ?? string.Empty).Count() != 10)
           {
               await Shell.Current.DisplayAlert
                          ("Ошибка", "Номер телефона должен состоять из 10 цифр", "OK");
               return;
           }
           if (!SendSMStextBox.Text.All(char.IsDigit))
           {
               await Shell.Current.DisplayAlert
                          ("Ошибка", "Номер телефона должен состоять из цифр!", "OK");
               return;
           }
           // Clearing disconnectRequested keeps a pending disconnect from being handled ahead of
           // the SMS. connectRequested is left as it is and would still win the next tick.
           SendSMSbutton.IsEnabled = false;
           sendSmsRequested = true;
           MakeStopConnectionToServerButton.IsEnabled = false;
           disconnectRequested = false;
       }

       /// <summary>
       /// The connect button is not touched here, because ShowGSMStatus already disables it in the
       /// connected modes.
       /// </summary>
       private void MakeStopConnectionToServerButton_Clicked(object sender, EventArgs e)
       {
           SendSMSbutton.IsEnabled = false;
           MakeStopConnectionToServerButton.IsEnabled = false;
           disconnectRequested = true;
       }

       private void ClearLog_Clicked(object sender, EventArgs e)
       {
           // Clears only the displayed log; nothing is sent to the modem.
           Terminal_text.Text = "";
       }

       /// <summary>
       /// ShowGSMStatus will not re-enable these buttons in WAIT or OFF until the tick clears
       /// connectRequested.
       /// </summary>
       private void MakeConnectionToServerButton_Clicked(object sender, EventArgs e)
       {
           SendSMSbutton.IsEnabled = false;
           MakeConnectionToServerButton.IsEnabled = false;
           connectRequested = true;
       }
   }
}
