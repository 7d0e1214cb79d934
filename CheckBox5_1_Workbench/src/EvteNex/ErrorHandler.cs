/*
 * Shows a modal error window for an exception, a message, or both, and logs the error through
 * log4net. The public ShowException overloads funnel into ShowExceptionHandler, which switches to
 * the UI thread when needed and then has ShowErrorHandler fill in and open the window. The detail
 * pane starts collapsed, and clicking the label toggles it while resizing the window by the same
 * amount.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CheckBox5_1_Workbench;

namespace EvteNex
{
    using CheckBox5_1_Workbench;
    using System.CodeDom.Compiler;
    using log4net;

    /// <summary>
    /// Interaction logic for ErrorHandler.xaml
    /// </summary>
    public partial class ErrorHandler : Window
    {
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ErrorHandler));

        private delegate void ShowExceptionDelegate(Exception ex, string message);

        public ErrorHandler()
        {
            this.InitializeComponent();
        }

        private static void ShowExceptionHandler(Exception ex, string message)
        {
            // With neither an exception nor a message there is nothing to show, so nothing is
            // logged or displayed.
            if (ex == null && string.IsNullOrEmpty(message)) return;

            // Off the UI thread, Dispatcher.Invoke re-enters through ShowException and blocks the
            // calling thread until the dialog closes.
            if (App.IsMainThread)
            {
                ShowErrorHandler(ex, message);
            } else
            {
                // 異なるスレットから呼ばれた場合は、UIスレットから表示するように切り替えて再度呼ぶ
                Application.Current.Dispatcher.Invoke(new Action(() => { ShowException(message, ex); }));
            }

        }

        private static void ShowErrorHandler(Exception ex, string message)
        {
            // マウスカーサーを通常に戻す
            Mouse.OverrideCursor = null;

            // エラーメッセージダイアログ
            ErrorHandler win = new ErrorHandler();
            win.Topmost = true;
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            String errorMessage = "<unknown error>";


            // A non-empty message takes priority over ex.Message, while the exception still
            // supplies the title and details.
            if (!string.IsNullOrEmpty(message))
            {
                // メッセージパラメータがあればそっちを使う
                errorMessage = message;
            }
            else if (ex != null)
            {
                errorMessage = ex.Message;
            }

            win.txt_error.Text = errorMessage;

            // エラ→に追加情報があれば追加
            if (ex != null)
            {
                win.Title = ex.GetType().ToString();

                // The details text is built from ex.ToString(), then the inner exception and each
                // ex.Data entry as "Data: key: value".
                win.txt_error_detail.Text = ex.ToString();

                if (ex.InnerException != null)
                {
                    win.txt_error_detail.Text += "\r\n\r\nInnerException:\r\n";
                    win.txt_error_detail.Text += ex.InnerException.ToString();
                }
                foreach (System.Collections.DictionaryEntry de in ex.Data)
                {
                    win.txt_error_detail.Text += string.Format("\r\nData: {0}: {1}", de.Key, de.Value);
                }

               
                // The full exception text is logged even when a custom message replaced it in the
                // dialog.
                log.Error(ex.ToString());

               
            } else
            {
                win.Title = "Unknown exception!";
                // With no exception there are no details, and the window shows only the message.
                win.txt_error_detail.Visibility = Visibility.Collapsed;

                log.Error(message);
            }
            // While an export is running the dialog is skipped, but the error has already been
            // logged.
            if (!Context.RuntimeContext.Export.IsExport)
            {
                win.ShowDialog();                                                                                                                          
            }
        }

        /// <summary>
        /// 例外情報表示ウィンドウを表示します
        /// </summary>
        /// <param name="ex">表示する例外情報</param>
        public static void ShowException(Exception ex)
        {
            ShowExceptionHandler(ex, string.Empty);
        }

        public static void ShowException(string message, Exception ex)
        {
            ShowExceptionHandler(ex, message);
        }

        public static void ShowException(string message)
        {
            ShowExceptionHandler(null, message);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.txt_error_detail.Visibility = Visibility.Collapsed;
            // The pane starts collapsed, so the height shrinks by 120. This 120 must match the
            // toggle below, or the window size drifts.
            this.Height -= 120;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void label1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Each click flips visibility and adjusts the height by 120 in the matching direction.
            if(this.txt_error_detail.Visibility == Visibility.Visible)
            {
                this.txt_error_detail.Visibility = Visibility.Collapsed;
                this.Height -= 120;
            }
            else
            {
                this.txt_error_detail.Visibility = Visibility.Visible;
                this.Height += 120;
            }
        }
    }
}
