/*
 * A numeric on-screen keypad control reports every button press through one event, whose data
 * holds the key kind and the button's TabIndex as strings.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Updater.SoftKeyboard
{
    public class DataEventArgs : EventArgs
    {
        public object Data
        {
            get; set;
        }

        public DataEventArgs(object data = null)
        {
            Data = data;
        }
    }
    /// <summary>
    /// NumericKeyBoard.xaml 的交互逻辑
    /// </summary>
    /// 

    public partial class NumericKeyBoard : UserControl
    {

        public event EventHandler<DataEventArgs> OnKeyPress;

        public string DeleteName
        {
            get { return delete.Content as string; }
            set { delete.Content = value; }
        }

        public NumericKeyBoard()
        {

            InitializeComponent();

        }

        /// <summary>
        /// Keys are told apart only by TabIndex: 10 means Delete and anything else is a digit key.
        /// A TabIndex 7 button sends {"Number", "7"}, and TabIndex 10 sends {"Delete", "10"}. The
        /// sender must be a Button, and a handler must be attached before a click, because the
        /// event is raised without a null check.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var b = sender as Button;
            var dir = "Number";
            switch (b.TabIndex)
            {
                case 10:
                    dir = "Delete";
                    break;
                default:
                    break;
            }
            OnKeyPress(b, new DataEventArgs(new string[] { dir, b.TabIndex + "" }));
        }
    }
}
