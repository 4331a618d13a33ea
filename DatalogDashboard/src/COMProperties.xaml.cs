using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System;

namespace DatalogDashboard
{
    public partial class COMProperties : UserControl, IComponentConnector
    {
        public COMProperties()
        {
            InitializeComponent();
        }
    }
}
