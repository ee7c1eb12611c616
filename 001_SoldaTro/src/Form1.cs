/*
 * Defines an empty Windows Forms window whose constructor only builds the designer layout.
 */
using System.Windows.Forms;

using Model;
using Newtonsoft.Json;
using CefSharp.WinForms;

namespace SoldaTro
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }
    }
}
