using System.Collections.Generic;
using System.Windows;

namespace CLEAR
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The keywords highlighted in every transcript.
        /// </summary>
        public static List<string> Keywords { get; } = new List<string>();

        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
